using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Forms;
using Rg.Plugins.Popup.Pages;
using SQLite;
using Newtonsoft.Json;
using System.Net.Http;

#if !WINDOWS_UWP
using PCLCrypto;
#endif

namespace ValroVan
{
	/// <summary>
	/// A document rendition; essentially a container for document assets for different languages and resolution support.
	/// This class contains the *content* of the PUB.
	/// </summary>
	public class XPUBRendition
	{
		/// <summary>
		/// Path to payload
		/// </summary>
		private readonly string PayloadPath;

		/// <summary>
		/// URL to payload / resource
		/// </summary>
		private readonly string PayloadUrl;

		/// <summary>
		/// Path to the cover image
		/// </summary>
		public string CoverPath { get; private set; }

		/// <summary>
		/// The width of design for the pages in this rendition
		/// </summary>
		public double Width { get; set; }

		/// <summary>
		/// The height of design for the pages in this rendition
		/// </summary>
		public double Height { get; set; }

		/// <summary>
		/// Convenience function for width / height
		/// </summary>
		public double AspectRatio
		{
			get { return Width / Height; }
		}

		/// <summary>
		/// The language code for the rendition
		/// </summary>
		public string LanguageCode { get; set; }

		/// <summary>
		/// This rendition's human-readable localization (not yet localizable)
		/// </summary>
		public string Localization { get; set; }

		/// <summary>
		/// This rendition's direction, RTL or LTR, as defined by the constructor for initing PUBs
		/// </summary>
		public bool IsRightToLeft { get; private set; }

		/// <summary>
		/// Lets user swipe to move around
		/// </summary>
		public bool UIEnableSwipeToNavigate { get; private set; }

		/// <summary>
		/// Enables a user to pinch-to-zoom the PUB
		/// </summary>
		public bool UIEnablePinchToZoom { get; private set; }

		/// <summary>
		/// Enables a typical iBooks UI; uses an "Open App Menu" phrase instead
		/// </summary>
		public bool UIEnableTouchToOpenAppMenu { get; private set; }

		/// <summary>
		/// Turns the page switcher on or off
		/// </summary>
		public bool UIEnablePageSwitcher { get; private set; }

		/// <summary>
		/// Turns the search option on or off
		/// </summary>
		public bool UIEnableSearch { get; private set; }

		/// <summary>
		/// Turns the read aloud / RAL? option on or off
		/// </summary>
		public bool UIEnableReadaloud { get; private set; }

		/// <summary>
		/// Turns the soundtrakc audio option on or off (FKA background music)
		/// </summary>
		public bool UIEnableSoundtrack { get; private set; }

		/// <summary>
		/// Turns the annotations option on or off
		/// </summary>
		public bool UIEnableAnnotations { get; private set; }

		/// <summary>
		/// Flag indicating whether this is the preferred localization according to the PUB file
		/// </summary>
		public bool IsPreferred { get; set; }

		/// <summary>
		/// Returns whether the rendition is loaded and is not null
		/// </summary>
		public bool IsLoaded { get; protected set; }

		/// <summary>
		/// A list of Indexed DBs to delete; used when constructing a PUB file to package and avoid bottlenecks in
		/// packaging
		/// </summary>
		public List<string> IndexedDBs { get; private set; } = new List<string>();


		/// <summary>
		/// The index database for page searching results (inside both a PUB asset file and the final ~/BookPayload
		/// folder)
		/// </summary>
		private SQLiteConnection IndexDb { get; set; }

		/// <summary>
		/// A list of all the PUB's individual pages
		/// </summary>
		public List<XPUBPage> Pages { get; protected set; } = new List<XPUBPage>();

		/// <summary>
		/// A list of all the PUB's table of contents (TOC) entries
		/// </summary>
		public List<XPUBPage> Toc { get; protected set; } = new List<XPUBPage>();

		/// <summary>
		/// The default soundtrack (background music) volume (from publication setting)
		/// </summary>
		public double SoundtrackVolumeDefault { get; private set; } = 1;


		/// <summary>
		/// Initializes a new instance of <see cref="XPUBRendition"/>, being a container of PUB contents.
		/// Used during Document load.
		/// </summary>
		/// <param name="payloadPath">Path to payload, typically supplied by the Document that the Rendition is in.</param>
		/// <param name="payloadUrl">URL to payload, typically supplied by the Document that the Rendititon is in.</param>
		public XPUBRendition(string payloadPath, string payloadUrl)
		{
			PayloadPath = payloadPath;
			PayloadUrl = payloadUrl;
		}

		public override string ToString()
		{
			return Path.GetFileName(PayloadUrl);
		}

		/// <summary>
		/// Loads the rendition asynchronously, metadata, OPF, etc.
		/// Will not reload if rendition is already loaded.
		/// </summary>
		public async Task LoadAsync()
		{
            if (IsLoaded)
            {
                return;
            }

            string containerPath = Path.Combine(PayloadPath, "META-INF/container.xml");
            string opfPath = "OEBPS/content.opf";
            string xhtmlPath = "OEBPS/toc.xhtml";
            try
			{
				var doc = XDocument.Load(FileManager.GetStream(containerPath));
				XNamespace ns = "urn:oasis:names:tc:opendocument:xmlns:container";
				var rootfile = doc.Root.Element(ns + "rootfiles").Element(ns + "rootfile");
				if (rootfile.Attribute("media-type") == null || rootfile.Attribute("media-type").Value != "application/oebps-package+xml")
				{
					throw new FormatException();
				}

				opfPath = rootfile.Attribute("full-path").Value;
			}
			catch (Exception ex)
			{
				throw new Exception($"Error loading rendition ({ex.GetType().Name} while loading container)", ex);
			}

			/* Parses OPF */
			string opfParentUrl = PayloadUrl.CombineUrl(opfPath).GetParentUrl();
			opfPath = Path.Combine(PayloadPath, opfPath);
			string opfParentPath = Path.GetDirectoryName(opfPath);

			try
			{
                var doc = XDocument.Load(FileManager.GetStream(opfPath));
                XNamespace ns = "http://www.idpf.org/2007/opf";

                var metadata = doc.Root.Element(ns + "metadata");
                var mediaOverlayCssClass = metadata.Elements().First(x => x.Name.LocalName == "meta" && x.Attribute("property") != null && x.Attribute("property").Value == "media:active-class").Value;

                var manifest = doc.Root.Element(ns + "manifest");
                xhtmlPath = Path.Combine(opfParentPath, manifest.Elements().First(x => x.Name.LocalName == "item" && x.Attribute("id") != null && x.Attribute("id").Value == "toc").Attribute("href").Value);
                try
                {
                    CoverPath = Path.Combine(opfParentPath, manifest.Elements().First(x => x.Name.LocalName == "item" && x.Attribute("id") != null && x.Attribute("id").Value == "cover-image").Attribute("href").Value);
                    if (!String.IsNullOrEmpty(CoverPath))
                        CoverPath = XPUBDocument.ResolveSymlink(CoverPath);
                }
                catch (Exception)
                {
                    // Cover wasn't declared
                    CoverPath = "";
                }

                var pageItems = manifest.Elements().Where(x => x.Name.LocalName == "item" && x.Attribute("pageid") != null);
                int pageIndex = 0;
                var audioFilePathPrefix = opfParentPath;
                Pages = pageItems.Select((x) =>

                    new XPUBPage(Path.Combine(opfParentPath, x.Attribute("href").Value), opfParentUrl.CombineUrl(x.Attribute("href").Value))
                    {
                        OpfItemRef = x.Attribute("id").Value,
                        PageId = Int32.Parse(x.Attribute("pageid").Value),
                        Number = ++pageIndex,
                        Width = Width,
                        Height = Height,

                        // Most of the time audio and video files are just simply split into their own files from the default encrypted state.
                        MediaOverlayFile = x.Attribute("media-overlay") == null ? null : Path.Combine(audioFilePathPrefix, manifest.Elements().First(x2 => x2.Name.LocalName == "item" && x2.Attribute("id").Value == x.Attribute("media-overlay").Value).Attribute("href").Value),
                        MediaOverlayClass = mediaOverlayCssClass,
                        SoundtrackFile = x.Attribute("soundtrack") == null ? null : Path.Combine(audioFilePathPrefix, x.Attribute("soundtrack")?.Value).Replace("\\", "/")
                    }).ToList();
                var readingDirection = doc.Root.Element(ns + "spine").Attribute("page-progression-direction")?.Value;
                IsRightToLeft = readingDirection?.ToLowerInvariant() == "rtl";
            }
			catch (Exception ex)
			{
				throw new Exception($"Error loading rendition ({ex.GetType().Name} while loading OPF)", ex);
			}

			/* Parse xhtm */
			try
			{
				XDocument doc = XDocument.Load(FileManager.GetStream(xhtmlPath));
				XNamespace ns = "http://www.w3.org/1999/xhtml";
				XNamespace nsepub = "http://www.idpf.org/2007/ops";
				var body = doc.Root.Element(ns + "body");

				var pageListLinks = body.Elements().FirstOrDefault(x => x.Name.LocalName == "nav" && x.Attribute(nsepub + "type") != null && x.Attribute(nsepub + "type").Value == "page-list")?.Descendants(ns + "a").ToList() ?? new List<XElement>();
				for (var i = 0; i < Pages.Count && i < pageListLinks.Count; i++)
				{
					Pages[i].Title = pageListLinks[i].Value;
				}

				var tocLinks = body.Elements().FirstOrDefault(x => x.Name.LocalName == "nav" && x.Attribute(nsepub + "type") != null && x.Attribute(nsepub + "type").Value == "toc").Descendants(ns + "a").ToList();

				if (tocLinks.Count > 1)
				{
					foreach (var toc in tocLinks)
					{
						var page = Pages.FirstOrDefault(x => x.File == Path.Combine(opfParentPath, toc.Attribute("href").Value));
						if (page != null)
						{
							page.Title = toc.Value;
							Toc.Add(page);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception($"Error loading rendition ({ex.GetType().Name} while loading TOC)", ex);
			}

			string elraTiaPath = Path.Combine(PayloadPath, "META-INF/elratia.xml");
			try
			{

                var doc = XDocument.Load(FileManager.GetStream(elraTiaPath));
                UIEnableSwipeToNavigate = doc.Root.Element("enableSwipe").Value.Equals("true");
                UIEnablePinchToZoom = doc.Root.Element("enableWebViewPinchToZoom").Value.Equals("true");
                UIEnableTouchToOpenAppMenu = doc.Root.Element("onTouchSystemUI").Value.Equals("true");
                UIEnablePageSwitcher = doc.Root.Element("enableThumbnails").Value.Equals("true");
                UIEnableSearch = doc.Root.Element("enableSearch").Value.Equals("true");
                UIEnableReadaloud = doc.Root.Element("hasReadaloud").Value.Equals("true");
                UIEnableSoundtrack = doc.Root.Element("hasSoundtrack").Value.Equals("true");
                UIEnableAnnotations = doc.Root.Element("enableAnnotations")?.Value.Equals("true") ?? false;
                SoundtrackVolumeDefault = Double.Parse(doc.Root.Element("soundtrackVolume").Value) / 100.0;
                var indexedDbsString = doc.Root.Element("indexedDBsNames")?.Value;
                if (string.IsNullOrWhiteSpace(indexedDbsString))
                {
                    IndexedDBs = new List<string>();
                }
                else
                {
                    IndexedDBs = indexedDbsString.Split(",").ToList();
                }
            }
            catch (Exception ex)
			{
				throw new Exception($"Error loading global metadata ({ex.GetType().Name})", ex);
			}

			/* Parse index DB */
			var indexDbPath = Path.Combine(PayloadPath, "META-INF/index.db");
			if (FileManager.FileExists(indexDbPath))
			{
				if(FileManager.IsAndroidAsset(indexDbPath))
				{
					var preIndexDbPath = Path.Combine(FileManager.AppDataFolder, "currentIndexDbFile.sqlite");
					FileManager.DeleteFile(preIndexDbPath);
					FileManager.CopyFile(indexDbPath, preIndexDbPath);
					indexDbPath = preIndexDbPath;
				}
				IndexDb = new SQLiteConnection(indexDbPath, true);
			}

			// Done!
			IsLoaded = true;
		}

		/// <summary>
		/// Performs a case-insensitive search on the index DB (SQLite), performing a "contains" of all available
		/// search indicies and returning the matching pages
		/// </summary>
		/// <returns>All the pages matching the search string</returns>
		/// <param name="searchString">The string to search for (any length)</param>
		public List<XPUBPage> SearchPageContents(string searchString)
		{
			if (IndexDb == null || String.IsNullOrWhiteSpace(searchString)) { return new List<XPUBPage>(); }
			try
			{
				var escapedSearchString = $"%{searchString}%";
				return IndexDb.Query<XPUBPageIndexedText>("SELECT * FROM PAGE WHERE indexedText LIKE ?", escapedSearchString).Select((r) => Pages.FirstOrDefault((p) => p.Number == r.PageNumber)).Where((p) => p != null).ToList();
			}
			catch (Exception)
			{
				return new List<XPUBPage>();
			}
		}

		/// <summary>
		/// Removes all presented content from memory; used when encontering memory warnings to aviod hard crashes
		/// </summary>
		public void Purge()
		{
			Pages = new List<XPUBPage>();
			Toc = new List<XPUBPage>();
			IndexDb?.Close();
			IndexDb = null;
			IsLoaded = false;
		}
	}
}
