/*
 * Models one catalog entry: descriptive metadata, purchase and lock flags, install and version
 * state, and cover image. It also derives SKUs, a cached fingerprint and an ImageSource from those
 * fields. Several getters call app-wide services (App.CustomActions, CatalogManager, ThemeManager,
 * FileManager) at read time, so those services must be set up first and the values can differ
 * between reads. The nested PayloadFormats class looks at an unpacked payload folder on disk to
 * pick a format string, and maps format strings to display names. CatalogItemMetadataKey and
 * CatalogItemMetadataValue hold the custom metadata attached to items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace ValroVan
{
    public class CatalogItem : Identifiable
    {
        public static string DefaultCoverImageUrl => Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.UWP ? System.IO.Path.GetRelativePath(ThemeManager.DefaultTheme.Path, ThemeManager.DefaultTheme.GetPicture("items.section.default.cover.picture")).Replace("\\", "/").EncodeUrlComponents() : "file://" + ThemeManager.DefaultTheme.GetPicture("items.section.default.cover.picture").EncodeUrlComponents();

        public string Id { get; set; }

        public string Title { get; set; }
        public string Description { get; set; }
        public string Publisher { get; set; }
        public string Author { get; set; }
        public string Copyright { get; set; }
        /// <summary>
        /// New items start with the default cover, so CoverImageSource loads the theme picture
        /// until a real cover is set.
        /// </summary>
        public string CoverImage { get; set; } = DefaultCoverImageUrl;

        public int PagesCount { get; set; }

        public DateTime ReleaseDate { get; set; }

        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Raw file size in MB
        /// </summary>
        public double FileSizeMB { get; set; }

        public List<string> Tags { get; set; } = new List<string>();
        public string Series { get; set; }

        public string Sku { get; set; }
        public string SkuForIAP
        {
            // When the app supplies a GetSkuForIAP hook, its result replaces Sku for store
            // lookups; otherwise Sku is used as is.
            get => App.CustomActions.GetSkuForIAP is null ? Sku : App.CustomActions.GetSkuForIAP.Invoke(this);
        }

        /// <summary>
        /// Get all SKUs that can be used to unlock this item
        /// </summary>
        public List<string> AllSkus
        {
            // Builds the result on each read from the GetSkusForItem hook, or uses a new empty
            // list when there is no hook or it returns null. If that gives nothing and SkuForIAP
            // is not empty, SkuForIAP is appended to that list, so HasSku still matches the
            // purchase SKU.
            get
            {
                var skus = App.CustomActions.GetSkusForItem?.Invoke(this);
                if (skus is null) skus = new List<string>();

                // something wrong, a not locked item is here, auto add sku for iap in this case
                if (skus.Count == 0 && !string.IsNullOrEmpty(SkuForIAP))
                    skus.Add(SkuForIAP);

                return skus;
            }
        }

        /// <summary>
        /// DEPRECATED, USE InAppPurchase AND/OR IsPublic INSTEAD
        /// </summary>
        [Obsolete("DEPRECATED, USE INAPPPURCHASE AND/OR ISPUBLIC INSTEAD. This is 'Free' in the meaning of the authorizations system of the lanrovan catalog: maybe item is not free but purchase and/or authorizations are not managed by lanrovan catalog (e.g. locked item unlocked with custom mechanism)")]
        public bool Free { get; set; }
        /// <summary>
        /// Item is to be purchased from inside this app through an in app purchase
        /// </summary>
        public bool InAppPurchase => !Free;
        /// <summary>
        /// Asks CatalogManager on every read, using SkuForIAP rather than Sku.
        /// </summary>
        public bool InAppPurchaseAvailable => CatalogManager.IsInAppPurchaseAvailable(SkuForIAP);
        /// <summary>
        /// Independent of Free: IsPublic is true only when Locked is false and Free is true.
        /// </summary>
        public bool Locked { get; set; }

        /// <summary>
        /// Item is free to read always without any limitation
        /// </summary>
        public bool IsPublic => !Locked && !InAppPurchase;


        public string DefaultLocalization { get; set; }

        /// <summary>
        /// Cache for Fingerprint; once set, it is returned without recomputing.
        /// </summary>
        string _fingerprint;
        /// <summary>
        /// This may change when data or other relevant info about catalog item changes
        /// </summary>
        public string Fingerprint
        {
            // Serialises Id and the lowercase Free and Locked flags to JSON, hashes the ASCII
            // bytes with MD5 and returns them as hex. For example Id a, Free false, Locked true
            // hashes {"Id":"a","Free":"false","Locked":"true"}. The value is cached on first read,
            // so later changes to these three properties do not change what this instance returns.
            get
            {
                if (!string.IsNullOrEmpty(_fingerprint))
                    return _fingerprint;

                var dict = new Dictionary<string, string>
                {
                    { "Id", Id },
                    { "Free", Free.ToString().ToLowerInvariant() },
                    { "Locked", Locked.ToString().ToLowerInvariant() },
                };
                var json = JsonConvert.SerializeObject(dict);
                _fingerprint = StringUtils.ToHexString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(json)));
                return _fingerprint;
            }
        }

        /// <summary>
        /// The price text comes from CatalogManager on each read, keyed by Id.
        /// </summary>
        public string LocalizedPrice => CatalogManager.GetItemLocalizedPrice(this.Id, this);

        public int RemoteVersionNumber { get; set; }
        /// <summary>
        /// 0 if not installed (else is library database version)
        /// </summary>
        public int LibraryVersionNumber { get; set; }

        /// <summary>
        /// Null if not installed
        /// </summary>
        public DateTime? InstallDate { get; set; }

        /// <summary>
        /// Installed state depends only on InstallDate, not on LibraryVersionNumber.
        /// </summary>
        public bool IsInstalled => InstallDate.HasValue;

        public string CustomJsonMetadata { get; set; }

        public string ProofId { get; set; }
        public bool ProofInstalled { get; set; }
        public string OriginalId { get; set; }
        /// <summary>
        /// An item counts as a proof whenever OriginalId is non-empty.
        /// </summary>
        public bool IsProof => !string.IsNullOrEmpty(OriginalId);

        /// <summary>
        /// Needs an installed library version (above 0) that is lower than the remote one. For
        /// example, library 2 and remote 3 gives true, and library 0 and remote 5 gives false.
        /// </summary>
        public bool UpdateAvailable => LibraryVersionNumber > 0 && RemoteVersionNumber > LibraryVersionNumber;

        public ImageSource CoverImageSource
        {
            get
            {
                try
                {
                    if (CoverImage == DefaultCoverImageUrl)
                    {
                        return FileManager.ReadLocalImage(ThemeManager.DefaultTheme.GetPicture("items.section.default.cover.picture"));
                    }
                    if (CoverImage.StartsWith("file://"))
                    {
                        return FileManager.ReadLocalImage(CoverImage.Replace("file://", ""));
                    }
                    return ImageSource.FromUri(new Uri(CoverImage));
                }
                catch (Exception e)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Starts as Unknown; GetFromPayload can return null rather than Unknown, so code that uses
        /// its result may see either.
        /// </summary>
        public string PayloadFormat { get; set; } = PayloadFormats.Unknown;

        public List<CatalogItemMetadataValue> CustomMetadata { get; set; } = new List<CatalogItemMetadataValue>();

        public CatalogItem()
        {
        }

        public CatalogItem(string itemId)
        {
            this.Id = itemId;
        }

        /// <summary>
        /// Builds an item for a local file. Id and Sku share one new GUID, the file name becomes
        /// the title, and bytes are converted at 1048576 per MB, so 5242880 bytes gives 5.0.
        /// </summary>
        public CatalogItem(string fileName, double fileSizeBytes)
        {
            this.Id = this.Sku = Guid.NewGuid().ToString();
            this.Title = fileName;
            FileSizeMB = fileSizeBytes / 1048576.0;
        }

        public enum Status
        {
            Purchasable,
            Locked,
            Restorable,
            Downloadable,
            Readable,
            OperationInProgressStoppable,
            OperationInProgressUnstoppable,
            Unknown
        }

        public enum LocalizableProperties
        {
            LocalizedTitles,
            LocalizedDescriptions,
            LocalizedCoverImages,
            LocalizedPublishers,
            LocalizedAuthors,
            LocalizedCopyrights,
            LocalizedPagesCounts
        }

        /// <summary>
        /// Format identifiers stored in PayloadFormat, with detection from an unpacked payload
        /// folder and mapping to display names.
        /// </summary>
        public static class PayloadFormats
        {
            public const string XPUB = "XPUB";
            public const string AudioPlaylist = "audio-playlist";
            public const string SCEpubReader = "SCEpubReader";
            public const string PDF = "pdf";
            public const string EPUB = "EPUB";
            public const string HTML = "HTML";
            public const string Video = "Video";
            public const string HtmlEmbed = "HtmlEmbed";
            public const string Unknown = "unknown";

            /// <summary>
            /// Checks marker files under path in a fixed order and returns the first match, so a
            /// folder holding both BookPayload/settings.xml and BookPayload/metadata.xml counts as
            /// XPUB. Returns null, not Unknown, when no rule matches.
            /// </summary>
            public static string GetFromPayload(string path)
            {
                if (FileManager.FileExists(System.IO.Path.Combine(path, "BookPayload/settings.xml")))
                    return XPUB;
                if (FileManager.FileExists(System.IO.Path.Combine(path, "AudioPayload/data.json")))
                    return AudioPlaylist;
                if (FileManager.FileExists(System.IO.Path.Combine(path, "BookPayload/metadata.xml")))
                    return SCEpubReader;
                if (FileManager.FileExists(System.IO.Path.Combine(path, "payload.pdf")))
                    return PDF;
                if (FileManager.FileExists(System.IO.Path.Combine(path, "OEBPS/content.opf")))
                    return EPUB;
                // An EPUB without OEBPS/content.opf is still recognised when its mimetype file,
                // once lowercased, equals application/epub+zip exactly. Read errors move on to the
                // next check.
                if (FileManager.FileExists(System.IO.Path.Combine(path, "mimetype")))
                {
                    try
                    {
                        if (FileManager.ReadLocalFile(System.IO.Path.Combine(path, "mimetype")).ToLowerInvariant().Equals("application/epub+zip"))
                            return EPUB;
                    }
                    catch (Exception e)
                    {
                    }
                }

                // pubpackage.json is located through FileManager inside the unpacked folder. A
                // content-type of video or html+embed selects Video or HtmlEmbed; any other value
                // or a parse error falls through to the HTML check.
                if (FileManager.TryGetFileInUnzippedFolder(path, "pubpackage.json", out var packagePath))
                {
                    try
                    {
                        var json = JObject.Parse(FileManager.ReadLocalFile(packagePath));
                        if (json.GetValue("content-type") != null && json["content-type"].ToString() == "video")
                            return Video;
                        if (json.GetValue("content-type") != null && json["content-type"].ToString() == "html+embed")
                            return HtmlEmbed;
                    }
                    catch (Exception e)
                    {
                    }
                }

                // Last check: a folder where HtmlViewer finds a root HTML file is HTML.
                if (!string.IsNullOrEmpty(HtmlViewer.FindHtmlRootFile(path)))
                    return HTML;

                return null;
            }

            /// <summary>
            /// SCEpubReader, Unknown, null and any unlisted string all map to "Unknown".
            /// </summary>
            public static string GetDisplayName(string format)
            {
                return format switch
                {
                    XPUB => XPUB,
                    AudioPlaylist => "Audiobook",
                    PDF => "PDF",
                    EPUB => EPUB,
                    HTML => HTML,
                    Video => Video,
                    HtmlEmbed => "HTML (Embedded)",
                    _ => "Unknown",
                };
            }
        }

        /// <summary>
        /// Goes through AllSkus, so each call invokes the app's SKU hook again.
        /// </summary>
        public bool HasSku(string sku)
        {
            return AllSkus.Contains(sku);
        }

        /// <summary>
        /// Returns true if the item has tags AND This.Tags contains the tag (ignore when null)
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public bool HasTag(string tag, bool exactMatch = true)
        {
            // Exact mode lowercases the argument and compares it with stored tags
            // case-sensitively, so it only matches tags stored in lowercase. Non-exact mode
            // matches any tag that contains the argument, ignoring case. A null Tags list gives
            // false.
            if (exactMatch)
                return Tags?.Contains(tag?.ToLowerInvariant()) ?? false;
            else
                return Tags?.Any(t => t.IndexOf(tag, StringComparison.InvariantCultureIgnoreCase) >= 0) ?? false;
        }

        public override string ToString()
        {
            // Wraps Id in braces, for example {abc}.
            return "{" + Id + "}";
        }
    }

    /// <summary>
    /// Describes a custom metadata key, its possible values, and whether it is used in search and
    /// in item details.
    /// </summary>
    public class CatalogItemMetadataKey
    {
        public string Name { get; set; }
        public string LocalizedName { get; set; }
        public bool IncludeInSearch { get; set; }
        public bool IncludeInDetails { get; set; }
        public List<CatalogItemMetadataValue> Values { get; set; }
    }

    public class CatalogItemMetadataValue
    {
        public string KeyName { get; set; }
        public string Value { get; set; }
        public string LocalizedValue { get; set; }
        /// <summary>
        /// Shows the localized value when present, otherwise the raw value.
        /// </summary>
        public override string ToString()
        {
            return LocalizedValue ?? Value;
        }

        /// <summary>
        /// Two values are equal when KeyName and Value match; LocalizedValue is ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is CatalogItemMetadataValue))
                return false;

            var v = (CatalogItemMetadataValue)obj;
            return v.KeyName == this.KeyName && v.Value == this.Value;
        }
    }
}
