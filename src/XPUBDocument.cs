using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;

#if !WINDOWS_UWP
using PCLCrypto;
#endif

namespace ValroVan
{
    /// <summary>
    /// A representation of an XPUB Document and its localizations
    /// </summary>
    public class XPUBDocument : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns whether or not the document facing pages in landscape mode
        /// </summary>
        public bool FacingPagesInLandscape { get; private set; }

        /// <summary>
        /// Returns whether or not the document supports portrait orientation
        /// </summary>
        public bool SupportsPortraitOrientation { get; private set; }

        /// <summary>
        /// Returns whether or not the document supports landscape orientation
        /// </summary>
        public bool SupportsLandscapeOrientation { get; private set; }

        /// <summary>
        /// Returns whether or not the document reader should resume the user's last page upon open
        /// </summary>
        public bool RestoreLatestPageOnResume { get; private set; }

        /// <summary>
        /// DRM salt
        /// </summary>
        public string DrmSalt { get; private set; }

        /// <summary>
        /// Path to this document's payload / asset folder on disk
        /// </summary>
        protected string PayloadPath { get; set; }

        /// <summary>
        /// URL where this document's payload is stored
        /// </summary>
        protected string PayloadUrl { get; set; }

        /// <summary>
        /// Gets or sets the current rendition shown to the user
        /// </summary>
        public XPUBRendition Current
        {
            get { return _current; }
            set
            {
                if (_current != value)
                {
                    _current = value;
                }
                else
                {
                    return;
                }

                // Dispatch event
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
            }
        }

        /// <summary>
        /// Whether the PUB is currenly installed - for PUBs, this is always true
        /// </summary>
        public bool IsInstalled { get { return true; } }

        /// <summary>
        /// Gets the background color for the current PUB.
        /// </summary>
        public Color BackgroundColor { get; private set; } = Color.FromHex("#efeee8");

        /// <summary>
        /// List of renditions available
        /// </summary>
        public readonly List<XPUBRendition> Renditions = new List<XPUBRendition>();

        /// <summary>
        /// Backing field for Current
        /// </summary>
        private XPUBRendition _current;

        /// <summary>
        /// Event thrown whenever a property is changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Creates an XPUBDocument by inspecting workspaces-*-*.xml inside the payload path
        /// </summary>
        /// <param name="payloadPath">Path to this document's payload / asset folder</param>
        /// <param name="payloadUrl">URL where this document's payload is stored</param>
        public XPUBDocument(string payloadPath, string payloadUrl)
        {
            if (Path.GetFileName(payloadPath) == "BookPayload")
            {
                PayloadPath = payloadPath;
                PayloadUrl = payloadUrl;
            }
            else
            {
                PayloadPath = Path.Combine(payloadPath, "BookPayload");
                PayloadUrl = payloadUrl.CombineUrl("BookPayload");
            }
        }

        /// <summary>
        /// Gets all localizations available for this document
        /// </summary>
        public async Task LoadAsync(IProgress<double> progressHandler = null, bool autoInstall = true)
        {
            // Make sure the pub is installed
            if (autoInstall)
            {
                var isInstalled = IsInstalled;
            }

            // Load everything
            await Task.Factory.StartNew(() =>
            {
                string platformName;
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        platformName = "ios";
                        break;
                    case Device.Android:
                        platformName = "android";
                        break;
                    case Device.macOS:
                        platformName = "ios";
                        break;
                    case Device.UWP:
                        platformName = "android";
                        break;
                    default:
                        throw new Exception("Unsupported device platform");
                }
                var idiom = Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop ? "tablet" : "smartphone";
                var workspacesPath = Path.Combine(PayloadPath, "workspaces-" + platformName + "-" + idiom + ".xml");
                try
                {
                    var doc = XDocument.Load(FileManager.GetStream(workspacesPath));
                    var targetDevices = doc.Root.Element("all-targets").Element("devices").Descendants("SCTargetDevice");
                    var targetOrientations = doc.Root.Element("all-targets").Element("orientations").Descendants("SCTargetOrientation");
                    var targetLocalizations = doc.Root.Element("all-targets").Element("localizations").Descendants("SCTargetLocalization");
                    foreach (var targetDevice in targetDevices)
                    {
                        var td = targetDevice.Element("properties");
                        var id = Int32.Parse(td.Element("id").Value);
                        var sw = Double.Parse(td.Element("screenWidth").Value);
                        var sh = Double.Parse(td.Element("screenHeight").Value);
                        foreach (var targetOrientation in targetOrientations)
                        {
                            var to = targetOrientation.Element("properties");
                            var oid = Int32.Parse(to.Element("id").Value);
                            var orientation = to.Element("orientation").Value;
                            foreach (var targetLocalization in targetLocalizations)
                            {
                                var tl = targetLocalization.Element("properties");
                                var lid = Int32.Parse(tl.Element("id").Value);
                                var dir = Path.Combine(PayloadPath, $"{id}.{oid}.{lid}");
                                var url = PayloadUrl.CombineUrl($"{id}.{oid}.{lid}");
                                var rendition = new XPUBRendition(dir, url)
                                {
                                    Width = orientation == "portrait" ? sh : sw,
                                    Height = orientation == "portrait" ? sw : sh,
                                    Localization = tl.Element("label").Value,
                                    LanguageCode = tl.Element("languageCode").Value,
                                    IsPreferred = targetLocalization.Attribute("default") != null && targetLocalization.Attribute("default").Value.Equals("true")
                                };

                                Renditions.Add(rendition);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error loading renditions ({ex.GetType().Name})", ex);
                }

                var settingsPath = Path.Combine(PayloadPath, "settings.xml");
                try
                {
                    var doc = XDocument.Load(FileManager.GetStream(settingsPath));

                    if (doc.Root.Element("salt") != null)
                    {
                        // This exception can only happen when a developer attempts to open a PUB in ValroVan
                        // that does not match the current application id.
                        // DRM PUB's should not be mantually opened by downloaded from a PubHost server through
                        // the Shelf app.
                        if (App.CurrentIdiom != App.Idiom.Shelf)
                        {
                            throw new XPUBDocument.DRMException("This file is protected by DRM and can only be viewed in Shelf");
                        }

                        DrmSalt = doc.Root.Element("salt").Value;
                    }

                    FacingPagesInLandscape = doc.Root.Element("facingPagesInLandscape").Value.Equals("true");

                    if (doc.Root.Element("lockOrientation") != null && doc.Root.Element("lockOrientation").Value.Equals("true"))
                    {
                        if (Renditions.Where(r => r.Width < r.Height).Count() > 0)
                        {
                            SupportsPortraitOrientation = !FacingPagesInLandscape;
                            SupportsLandscapeOrientation = FacingPagesInLandscape;
                        }
                        else
                        {
                            SupportsPortraitOrientation = false;
                            SupportsLandscapeOrientation = true;
                        }
                    }
                    else
                    {
                        SupportsPortraitOrientation = true;
                        SupportsLandscapeOrientation = true;
                    }

                    RestoreLatestPageOnResume = doc.Root.Element("restoreLatestPage") != null && doc.Root.Element("restoreLatestPage").Value.Equals("true");

                    // NOTE: This can fail if the application is built before ElraTia modified the publication.
                    // In this case, the background color will default to "#efeee8".
                    // This is done mainly for local development, so that constants are not needed for background color.
                    // However, this notice is given in the event that the PUB is not opening properly.
                    try
                    {
                        if(doc.Root.Element("backgroundColor") != null)
                            BackgroundColor = Color.FromHex(doc.Root.Element("backgroundColor").Value);
                    }
                    catch(Exception)
                    {

                    }
                }
                catch (Exception ex)
                {
                    if (ex is XPUBDocument.DRMException)
                    {
                        // Rethrow
                        throw ex;
                    }
                    else
                    {
                        throw new Exception($"Error loading global document settings ({ex.GetType().Name})", ex);
                    }
                }
            });

        }

        /// <summary>
        /// Returns the best rendition matching the provided device size and preferred language code
        /// </summary>
        public XPUBRendition GetBestRenditionMatching(double width, double height, String preferredLanguageCode)
        {
            var matching = Renditions.Where(r => r.LanguageCode == preferredLanguageCode).ToList();
            if (matching.Count == 0)
            {
                matching = Renditions.Where(r => r.IsPreferred).ToList();
            }
            if (matching.Count == 0)
            {
                matching = Renditions.ToList();
            }

            // Account for (default) facing pages in landscape approach
            if (FacingPagesInLandscape)
            {
                var width2 = Math.Max(width, height);
                var height2 = Math.Min(width, height);
                height = width2;
                width = height2;
            }

            var currentRatio = width / height;
            var ratio = matching.Aggregate((r1, r2) => (Math.Abs(r1.AspectRatio - currentRatio) < Math.Abs(r2.AspectRatio - currentRatio)) ? r1 : r2).AspectRatio;

            matching = matching.Where(r => Math.Abs(r.AspectRatio - ratio) < 0.01).ToList();

            var currentResolution = width * height;
            List<XPUBRendition> higherResolution = (matching.Where(r => r.Width * r.Height >= currentResolution)).ToList();
            if (higherResolution.Count > 0)
            {
                return higherResolution.Aggregate((r1, r2) => (r1.Width * r1.Height < r2.Width * r2.Height) ? r1 : r2);
            }
            else
            {
                return matching.Aggregate((r1, r2) => (r1.Width * r1.Height > r2.Width * r2.Height) ? r1 : r2);
            }
        }

        /// <summary>
        /// Loads the provided rendition, cancelling any previous rendition's load
        /// </summary>
        public async Task LoadRenditionAsync(XPUBRendition rendition)
        {
            // Prevent duplicate loads
            if (rendition == Current) { return; }

            // Load rendition
            if (!rendition.IsLoaded)
            {
                await rendition.LoadAsync();
            }

            // Clean up previous rendition
            if (Current != null)
            {
                try
                {
                    Current.Purge();
                }
                catch (Exception) { }
            }

            // Dispatch change event
            Current = rendition;
        }

        /// <summary>
        /// Exception thrown when the current app cannot decrypt the Rendition
        /// </summary>
        class DRMException : Exception
        {
            public DRMException(string message) : base(message)
            {

            }
        }

        /// <summary>
        /// Returns the original path from a symlink file, along with an option to check if the file path is valid on the first go
        /// </summary>
        /// <param name="originalPath">Path to the file (whether the file itself exists or not)</param>
        /// <param name="checkIfSymlink">When true, checks if the file exists and returns the original path</param>
        public static string ResolveSymlink(string originalPath, bool checkIfSymlink = true)
        {
            try
            {
                if (checkIfSymlink && FileManager.FileExists(originalPath))
                {
                    return originalPath;
                }
                else
                {
                    /* First, checks if we're in "video" or "audio" folders,
                    * which are expected to have videos redirected to the non-encrypted video folder,
                    * and then recursively tries to resolve the symlink path
                    * by accessing the non-encrypted video folder.
                    */
                    var parent = FileManager.GetParent(originalPath);
                    var parentFolderName = Path.GetFileName(parent);
                    if (parentFolderName == "video" || parentFolderName == "audio")
                    {
                        try
                        {
                            originalPath = Path.Combine(ResolveSymlink(FileManager.GetParent(originalPath), false), Path.GetFileName(originalPath));
                            if (FileManager.FileExists(originalPath))
                            {
                                return originalPath;
                            }
                        }
                        catch (Exception) { }
                    }

                    var symPath = originalPath + ".symlink";

                    if (!FileManager.FileExists(symPath))
                    {
                        throw new FileNotFoundException($"unable to find file {originalPath}");
                    }
                    var text = FileManager.ReadLocalFile(symPath);
                    return new Uri(Path.Combine(FileManager.GetParent(symPath), text)).LocalPath;
                }
            }
            catch (Exception)
            {
                throw new FileNotFoundException($"unable to find file {originalPath}");
            }
        }

        /// <summary>
        /// Runs Purge() on all of its child renditions; called arbitrarily, but when memory is low this method
        /// exists for inheriting documents to manually destroy particular child items
        /// </summary>
        public void Purge()
        {
            if (Renditions != null)
            {
                foreach (var rendition in Renditions)
                {
                    rendition.Purge();
                }
            }
        }
    }
}
