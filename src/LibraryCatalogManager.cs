/*
 * Manages the items installed on the device, each kept in a subfolder of the library folder named
 * by its id. The subfolder holds a data.json file that records metadata and the name of the
 * payload folder, and the presence of that file is what makes an item count as available. After a
 * fetch, FinalizeFetchedItem measures the payload, pulls in localized metadata, extracts a cover,
 * writes data.json and then deletes the old payload. Reads go through GetItemData and
 * MakeCatalogItem, which choose localized values with GetItemLocalizedValue. Localization settings
 * are delegated to the remote catalog whenever one exists, and removal deletes the item's folder
 * and sends a notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using Xamarin.Forms;

namespace ValroVan
{
    public class LibraryCatalogManager : CatalogManager
    {
        /// <summary>
        /// This is the root folder for installed items; each item's subfolder is named after its
        /// id.
        /// </summary>
        public readonly string LibraryFolder;

        /// <summary>
        /// The counter is static and therefore shared by all instances; it is persisted in
        /// preferences and reloaded by every constructor.
        /// </summary>
        private static readonly object LibraryItemCounterLock = new object ();
        private static int LibraryItemCounter;

        /// <summary>
        /// DTDs are ignored and no resolver is set, so parsing EPUB XML does not fetch external
        /// resources.
        /// </summary>
        private static readonly XmlReaderSettings SafeXmlReaderSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };

        public override bool IsRemote => false;

        public LibraryCatalogManager (string libraryFolderPath)
        {
            LibraryFolder = libraryFolderPath;
            // Every construction overwrites the shared counter with the value last persisted.
            LibraryItemCounter = PreferencesManager.GetInteger ("LibraryItemCounter", 0);

            // In the PubReader idiom, the library offers a single localization: the app's current
            // one, registered under the "default" key.
            if (App.CurrentIdiom == App.Idiom.PubReader) {
                LocalizationsList = new List<CatalogLocalization> {new CatalogLocalization (App.CurrentLocalization, "default")};
                CurrentLocalization = App.CurrentLocalization;
            }
        }

        /// <summary>
        /// The library has no catalog pages, so callers of either page method receive null.
        /// </summary>
        public override CatalogPage GetRootPage ()
        {
            return null;
        }

        public override CatalogPage GetPage (string pageId)
        {
            return null;
        }

        /// <summary>
        /// Reads and writes are forwarded to the remote catalog when it exists, which keeps both
        /// catalogs on the same localization; the base value is used only when there is no remote
        /// catalog.
        /// </summary>
        public override string CurrentLocalization
        {
            get
            {
                if (CatalogManager.RemoteCatalog != null)
                    return CatalogManager.RemoteCatalog.CurrentLocalization;
                return base.CurrentLocalization;
            }
            set
            {
                if (CatalogManager.RemoteCatalog != null)
                    CatalogManager.RemoteCatalog.CurrentLocalization = value;
                else
                    base.CurrentLocalization = value;
            }
        }

        /// <summary>
        /// Returns null when data.json is missing or cannot be read.
        /// </summary>
        protected override CatalogItem GetItemFromCatalog (string itemId)
        {
            if (IsItemAvailable (itemId)) {
                var data = GetItemData (itemId);
                if (data != null)
                    return data.MakeCatalogItem(this);
            }

            return null;
        }

        /// <summary>
        /// The flag is ignored; every installed item is returned without resolving aliases.
        /// </summary>
        public override List<CatalogItem> GetAllItemsFromCatalog (bool onlyOnesVisibleInPages = false)
        {
            return GetInstalledItems (false);
        }

        /// <summary>
        /// The lock makes the increment and the persist one step across threads. For example, with
        /// 4 stored, this returns 5 and stores 5; with nothing stored, numbering starts at 1.
        /// </summary>
        public int GetUniquePayloadNumber ()
        {
            lock (LibraryItemCounterLock) {
                LibraryItemCounter++;
                PreferencesManager.SetInteger ("LibraryItemCounter", LibraryItemCounter);
                return LibraryItemCounter;
            }
        }

        public string GetItemFolder (string itemId)
        {
            return Path.Combine (LibraryFolder, itemId);
        }

        private string GetItemDataFile (string itemId)
        {
            return Path.Combine (GetItemFolder (itemId), "data.json");
        }

        /// <summary>
        /// A missing file and any read or deserialization failure both yield null, so callers treat
        /// corrupt data exactly like an item that is not installed.
        /// </summary>
        private LibraryItemData GetItemData (string itemId)
        {
            string dataFile = GetItemDataFile (itemId);
            if (!FileManager.FileExists (dataFile))
                return null;
            try {
                return JsonConvert.DeserializeObject<LibraryItemData> (FileManager.ReadLocalFile (dataFile));
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the item has no readable data; otherwise it combines the item folder
        /// with the recorded payload folder name.
        /// </summary>
        public string GetItemPayloadFolder (string itemId)
        {
            var data = GetItemData (itemId);
            if (data == null)
                return null;
            return Path.Combine (GetItemFolder (itemId), data.PayloadFolder);
        }

        /// <summary>
        /// Nothing is written unless both the item folder and the payload folder name are set. The
        /// steps are ordered so that the old payload is removed only after the new data.json is on
        /// disk.
        /// </summary>
        public async Task FinalizeFetchedItem (CatalogOperationFetchItemBase op)
        {
            if (string.IsNullOrEmpty (op.ItemFolder) || string.IsNullOrEmpty (op.ItemPayloadFolderName))
                return;

            string itemId = op.CatalogItemId;
            string payloadPath = Path.Combine (op.ItemFolder, op.ItemPayloadFolderName);

            // The previous payload folder must be read before data.json is overwritten, because
            // afterwards the file names the new folder.
            var previousPayloadFolder = GetItemPayloadFolder (itemId);
            // The title is stored under the "" key, which GetItemLocalizedValue treats as the
            // value for the item's default localization. Version is clamped to at least 1.
            var itemData = new LibraryItemData {
                Id = itemId,
                Sku = op.Item.Sku,
                LocalizedTitles = new Dictionary<string, string>{{ "", op.Item.Title }},
                LocalizedCoverImages = op.ItemCovers,
                DefaultLocalization = op.Item.DefaultLocalization,
                PayloadFolder = op.ItemPayloadFolderName,
                ReleaseDate = op.Item.ReleaseDate,
                LastUpdate = op.Item.LastUpdate,
                Free = op.Item.Free,
                Version = Math.Max(1, op.Item.RemoteVersionNumber),
                InstallDate = DateTime.Now,
                FileSizeMB = op.Item.FileSizeMB
            };
            try{
                var dirInfo = new DirectoryInfo(payloadPath);
                // Sums every file under the payload recursively on the thread pool, so 3,145,728
                // bytes gives 3.0 MB. On any failure, the size reported by the operation is kept.
                var dirSize = await Task.Run(() => dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length));
                itemData.FileSizeMB = dirSize / (1024d * 1024.0d); // Convert to MB
            } catch (Exception) {}

            // Only remote fetches with an available remote catalog replace the titles and fill the
            // other localized dictionaries; the titles dictionary is replaced whole, including its
            // "" entry.
            if (op is CatalogOperationFetchItemFromRemoteCatalog && CatalogManager.RemoteCatalog != null && CatalogManager.RemoteCatalog.IsAvailable) {
                itemData.LocalizedTitles = CatalogManager.RemoteCatalog.GetItemLocalizedMetadata (itemId, CatalogItem.LocalizableProperties.LocalizedTitles);
                itemData.LocalizedDescriptions = CatalogManager.RemoteCatalog.GetItemLocalizedMetadata (itemId, CatalogItem.LocalizableProperties.LocalizedDescriptions);
                itemData.LocalizedPublishers = CatalogManager.RemoteCatalog.GetItemLocalizedMetadata (itemId, CatalogItem.LocalizableProperties.LocalizedPublishers);
                itemData.LocalizedAuthors = CatalogManager.RemoteCatalog.GetItemLocalizedMetadata (itemId, CatalogItem.LocalizableProperties.LocalizedAuthors);
                itemData.LocalizedCopyrights = CatalogManager.RemoteCatalog.GetItemLocalizedMetadata (itemId, CatalogItem.LocalizableProperties.LocalizedCopyrights);
                itemData.LocalizedPagesCounts = CatalogManager.RemoteCatalog.GetItemLocalizedMetadata (itemId, CatalogItem.LocalizableProperties.LocalizedPagesCounts);
            }

            // The detected format selects which cover-extraction branch runs below.
            itemData.PayloadFormat = CatalogItem.PayloadFormats.GetFromPayload (payloadPath);

            try {
                // Covers are extracted only when the operation supplied an empty cover dictionary.
                // Any failure is swallowed by the outer catch, so the item is still saved, without
                // a cover.
                if (op.ItemCovers?.Count == 0)
                {
                    if (itemData.PayloadFormat == "XPUB") {
                        var doc = new XPUBDocument(payloadPath, "");
                        await doc.LoadAsync();
                        foreach(var rendition in doc.Renditions)
                        {
                            await rendition.LoadAsync();
                            if (!string.IsNullOrEmpty(rendition.CoverPath))
                            {
                                string originalCoverFile = rendition.CoverPath;
                                
                                // Covers go under a folder named after the payload version, with
                                // one subfolder per rendition language. The stored path is
                                // relative to the item folder, for example
                                // "Covers-3/en/cover.jpg", and an existing destination file is not
                                // overwritten.
                                string coversFolderName = string.Format ("Covers-{0}", op.PayloadVersion);
                                string coversDestFolder = Path.Combine (op.ItemFolder, coversFolderName);
                                if (FileManager.DirectoryExists (coversDestFolder))
                                    FileManager.CreateDirectory (coversDestFolder);
                                
                                coversDestFolder = Path.Combine (coversDestFolder, rendition.LanguageCode);
                                FileManager.CreateDirectory (coversDestFolder);

                                string coverImageFileName = Path.GetFileName (originalCoverFile);
                                string destCoverFile = Path.Combine (coversDestFolder, coverImageFileName);
                                if (!FileManager.FileExists (destCoverFile))
                                    FileManager.CopyFile (originalCoverFile, destCoverFile);
                                    
                                op.ItemCovers [rendition.LanguageCode] = coversFolderName + "/" + rendition.LanguageCode + "/" + coverImageFileName;
                                itemData.LocalizedCoverImages = op.ItemCovers;
                                // Purge is called on each rendition once its cover is handled, and
                                // on the document after the loop.
                                rendition.Purge();
                            }
                            
                        }
                        doc.Purge();
                        
                    } else if (itemData.PayloadFormat == "audio-playlist") {
                        // Reads the playlist description in AudioPayload, takes the cover of the
                        // first localization only, and stores it under Cover/<that localization
                        // key>/.
                        var container = JsonConvert.DeserializeObject<MediaPlaylistContainer> (File.ReadAllText (Path.Combine (payloadPath, "AudioPayload/data.json")));
                        container.PayloadPath = Path.Combine (payloadPath, "AudioPayload");
                        var playlist = container.Localizations.Values.FirstOrDefault ();
                        var coverLocalization = container.Localizations.Keys.FirstOrDefault ();

                        var originalAudioCoverFile = playlist?.CoverImage;

                        if (!string.IsNullOrEmpty (originalAudioCoverFile)) {
                            string destCoverFolder = Path.Combine (op.ItemFolder, "Cover");
                            if (FileManager.DirectoryExists (destCoverFolder))
                                FileManager.CreateDirectory (destCoverFolder);
                                
                            destCoverFolder = Path.Combine (destCoverFolder, coverLocalization);
                            FileManager.CreateDirectory (destCoverFolder);

                            string coverImageFileName = Path.GetFileName (originalAudioCoverFile);
                            string destCoverFile = Path.Combine (destCoverFolder, coverImageFileName);
                            if (!FileManager.FileExists (destCoverFile))
                                FileManager.CopyFile (originalAudioCoverFile, destCoverFile);

                            op.ItemCovers [coverLocalization] = "Cover/" + coverLocalization + "/" + coverImageFileName;
                            itemData.LocalizedCoverImages = op.ItemCovers;
                        }
                    } else if (itemData.PayloadFormat == "EPUB") {
                        // container.xml supplies the OPF path and must declare the OEBPS package
                        // media type, or a FormatException is thrown. The cover is the manifest
                        // item whose id matches the content of the metadata meta element named
                        // "cover", and its href is resolved against the OPF's folder.
                        var containerXmlPath = Path.Combine (payloadPath, "META-INF/container.xml");
                        var opfPath = "OEBPS/content.opf";
                        try {
                            var container = XDocument.Load (XmlReader.Create (FileManager.GetStream (containerXmlPath), SafeXmlReaderSettings));
                            XNamespace containerNs = "urn:oasis:names:tc:opendocument:xmlns:container";
                            var rootFileNode = container.Root.Element (containerNs + "rootfiles").Element (containerNs + "rootfile");
                            if (rootFileNode.Attribute ("media-type") == null || rootFileNode.Attribute("media-type").Value != "application/oebps-package+xml")
                                throw new FormatException ();

                            opfPath = rootFileNode.Attribute ("full-path").Value;
                            StringUtils.GetParentUrl (StringUtils.CombineUrl (payloadPath, opfPath));
                            opfPath = Path.Combine (payloadPath, opfPath);
                            var opfFolder = Path.GetDirectoryName (opfPath);
                            var opf = XDocument.Load (XmlReader.Create (FileManager.GetStream (opfPath), SafeXmlReaderSettings));
                            XNamespace opfNs = "http://www.idpf.org/2007/opf";
                            // First throws when no such meta or item exists; the error is wrapped
                            // below and then swallowed by the outer catch.
                            var coverId = opf.Root.Element (opfNs + "metadata").Elements ().First (x => x.Name.LocalName == "meta" && x.Attribute ("name") != null && x.Attribute ("name") .Value == "cover").Attribute ("content").Value;
                            var coverFile = Path.Combine (opfFolder, opf.Root.Element (opfNs + "manifest").Elements ().First (x => x.Name.LocalName == "item" && x.Attribute ("id") != null && x.Attribute ("id").Value == coverId).Attribute ("href").Value);

                            if (!string.IsNullOrEmpty (coverFile))
                            {
                                string destCoverFolder = Path.Combine (op.ItemFolder, "Cover");
                                if (FileManager.DirectoryExists (destCoverFolder))
                                    FileManager.CreateDirectory (destCoverFolder);
                                
                                destCoverFolder = Path.Combine (destCoverFolder, "default");
                                FileManager.CreateDirectory (destCoverFolder);

                                string coverImageFileName = Path.GetFileName (coverFile);
                                string destCoverFile = Path.Combine (destCoverFolder, coverImageFileName);
                                if (!FileManager.FileExists (destCoverFile))
                                    FileManager.CopyFile (coverFile, destCoverFile);

                                // An EPUB cover is always recorded under the "default" key.
                                op.ItemCovers ["default"] = "Cover/default/" + coverImageFileName;
                                itemData.LocalizedCoverImages = op.ItemCovers;
                            }
                        } catch (Exception ex) {
                            throw new Exception ("Error loading OPF/Cover", ex);
                        }
                    }
                    
                }
            } catch (Exception) {}

            // Save updated data to the item's data file
            string json = JsonConvert.SerializeObject (itemData);
            // Writing data.json is what makes the item available; it happens after cover
            // extraction so that the saved data includes the covers.
            FileManager.WriteLocalFile (GetItemDataFile (itemId), json);

            try {
                // The old payload is deleted only after the new data is saved, and deletion errors
                // are ignored.
                if (previousPayloadFolder != null && FileManager.DirectoryExists (previousPayloadFolder))
                FileManager.DeleteDirectory (previousPayloadFolder);
            } catch (Exception) {}

            // Installing an item removes its installed proof, or installing a proof removes its
            // installed original; at most one of the two is removed.
            if (!string.IsNullOrEmpty (op.Item.ProofId) && IsItemAvailable (op.Item.ProofId))
                Remove (op.Item.ProofId);
            else if (op.Item.IsProof && !string.IsNullOrEmpty (op.Item.OriginalId) && IsItemAvailable (op.Item.OriginalId))
                Remove (op.Item.OriginalId);

            // On iOS, the item's copy in the hybrid web view folder is deleted so that
            // MakeCatalogItem copies the new cover there again.
            if (Xamarin.Forms.Device.RuntimePlatform == Device.iOS)
            {
                var folder = Path.Combine(FileManager.HybridWebViewContentsFolder, itemId);
                if (FileManager.DirectoryExists (folder))
                    FileManager.DeleteDirectory (folder);
            }
        }

        /// <summary>
        /// An item is available exactly when its data.json exists, whether or not the payload
        /// folder does.
        /// </summary>
        public bool IsItemAvailable (string itemId)
        {
            return FileManager.FileExists (GetItemDataFile (itemId));
        }

        /// <summary>
        /// Only subfolders containing data.json count, and Insert(0) reverses the enumeration
        /// order. Ids that CatalogManager cannot resolve are skipped, and resolveAliases maps each
        /// item to its original.
        /// </summary>
        public List<CatalogItem> GetInstalledItems (bool resolveAliases)
        {
            var availableIds = new List<string>();

            foreach (string folder in FileManager.EnumerateDirectories (LibraryFolder, false)) {
                string itemId = Path.GetFileName (folder);
                if (FileManager.FileExists (GetItemDataFile (itemId)))
                    availableIds.Insert (0, itemId);
            }

            var availableItems = new List<CatalogItem> ();

            foreach (var id in availableIds) {
                var item = CatalogManager.GetItem (id);
                if (item != null) {
                    if (resolveAliases)
                        item = CatalogManager.GetOriginalItem (item);
                    availableItems.Add (item);
                }
            }

            return availableItems;
        }

        /// <summary>
        /// The item is looked up before and after deletion. If it still resolves through another
        /// catalog, a status change is sent with its id; otherwise a removal is sent with the
        /// earlier item. Nothing happens when the folder is absent.
        /// </summary>
        public void Remove (string itemId)
        {
            if (FileManager.DirectoryExists (GetItemFolder (itemId))) {
                var previousItem = CatalogManager.GetItem (itemId);
                FileManager.DeleteDirectory (GetItemFolder (itemId));
                var newItem = CatalogManager.GetItem (itemId);

                if (newItem != null)
                    Notifications.SendMessage (Notifications.Message.CatalogItemStatusChanged, newItem.Id, Notifications.MessageParameters.Empty);
                else
                    Notifications.SendMessage (Notifications.Message.CatalogItemRemoved, previousItem, Notifications.MessageParameters.Empty);
            }
        }

        /// <summary>
        /// This is the JSON shape of data.json; PayloadFormat reads as "unknown" when the key is
        /// absent.
        /// </summary>
        class LibraryItemData
		{
			public string Id { get; set; }
			public string Sku { get; set; }
			public string DefaultLocalization { get; set; }
			public string PayloadFormat { get; set; } = "unknown";
			public string PayloadFolder { get; set; }
			public Dictionary<string, string> LocalizedTitles { get; set; }
			public Dictionary<string, string> LocalizedDescriptions { get; set; }
			public Dictionary<string, string> LocalizedCoverImages { get; set; }
			public Dictionary<string, string> LocalizedPublishers { get; set; }
			public Dictionary<string, string> LocalizedAuthors { get; set; }
			public Dictionary<string, string> LocalizedCopyrights { get; set; }
			public Dictionary<string, string> LocalizedPagesCounts { get; set; }
			public DateTime ReleaseDate { get; set; }
			public DateTime LastUpdate { get; set; }
			public bool Free { get; set; }
            public int Version { get; set; }
			public DateTime InstallDate { get; set; }
			public double FileSizeMB { get; set; }

			public CatalogItem MakeCatalogItem (LibraryCatalogManager catalog)
			{
				var item = new CatalogItem (Id) {
					Sku = Sku,
					DefaultLocalization = DefaultLocalization,
					ReleaseDate = ReleaseDate,
					LastUpdate = LastUpdate,
					InstallDate = InstallDate,
                    PayloadFormat = PayloadFormat,
					FileSizeMB = FileSizeMB
				};

				// With a null catalog, the title, description, cover and the other localized
				// fields stay unset.
				if (catalog != null) {
					item.Title = catalog.GetItemLocalizedValue (item, LocalizedTitles);
					item.Description = catalog.GetItemLocalizedValue (item, LocalizedDescriptions);
					item.Publisher = catalog.GetItemLocalizedValue (item, LocalizedPublishers);
					item.Author = catalog.GetItemLocalizedValue (item, LocalizedAuthors);
					item.Copyright = catalog.GetItemLocalizedValue (item, LocalizedCopyrights);
					string coverImageSuffix = catalog.GetItemLocalizedValue (item, LocalizedCoverImages);
					if (!string.IsNullOrEmpty (coverImageSuffix)) {
						// The stored cover path is relative to the item folder. On iOS and macOS,
						// the cover is copied once into the hybrid web view contents folder, and
						// the URL points at that copy instead.
						string coverImagePath = Path.Combine (catalog.GetItemFolder (Id), coverImageSuffix);
						item.CoverImage = "file://" + StringUtils.EncodeUrlComponents (coverImagePath);
						if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.macOS)
						{
							string localCoverImage = Path.Combine(FileManager.HybridWebViewContentsFolder, Id, coverImageSuffix);
							if (!FileManager.FileExists(localCoverImage))
							{
								FileManager.CopyFile(coverImagePath, localCoverImage);
							}
							item.CoverImage = "file://" + StringUtils.EncodeUrlComponents(localCoverImage);
						}
					}


					// A pages count that is not a number is ignored, leaving PagesCount unset.
					string pagesCount = catalog.GetItemLocalizedValue (item, LocalizedPagesCounts);
					try {
						if (!string.IsNullOrEmpty (pagesCount))
							item.PagesCount = int.Parse (pagesCount);
					} catch (FormatException) {}
				}

				item.Free = Free;
                item.LibraryVersionNumber = Version;

				return item;
			}
		}

        /// <summary>
        /// Null yields "". A single entry is returned whatever its key, and an empty dictionary
        /// yields null. With several entries, the priority list is walked, using the remote
        /// catalog's list when it exists; the item's default localization is looked up only under
        /// the "" key, and any other code by its exact key. When nothing matches, the first entry
        /// is returned. Example: priority ["fr","en"], default "en", values
        /// {"":"Title","de":"Titel"}: "fr" is absent, "en" is the default and "" exists, so the
        /// result is "Title".
        /// </summary>
        protected string GetItemLocalizedValue (CatalogItem item, Dictionary<string, string> localizedValues)
		{
			if (localizedValues == null)
				return "";

			if (localizedValues.Count () > 1) {

				var priority = LocalizationsPriority;
				if (CatalogManager.RemoteCatalog != null) {
					priority = CatalogManager.RemoteCatalog.LocalizationsPriority;
				}
				foreach (string localizationCode in priority) {

					if (localizationCode.Equals (item.DefaultLocalization)) {
						if (localizedValues.ContainsKey (""))
							return localizedValues.Single (x => x.Key == "").Value;
					} else if (localizedValues.ContainsKey (localizationCode))
						return localizedValues.Single (x => x.Key == localizationCode).Value;
				}
			} else {
				return localizedValues.FirstOrDefault().Value;
			}
			return localizedValues.FirstOrDefault().Value;
		}
    }
}
