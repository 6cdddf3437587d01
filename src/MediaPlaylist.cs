/*
 * Holds one playlist read from JSON, whose item list comes from the "Playlist" key, and resolves
 * its cover and PDF file names under a payload folder. Setting PayloadPath copies the folder to
 * every item present at that moment, so it must be set after Items is filled.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using Newtonsoft.Json;

namespace ValroVan
{
    public class MediaPlaylist
    {
        public string Title { get; set; } = "Untitled";
        public string Cover { get; set; } = "";
        public string Pdf { get; set; } = "";

        public string PdfPath
        {
            get
            {
                // Returns null rather than a partial path when either part is empty; for example
                // "/data" and "a.pdf" give "/data/pdf/a.pdf".
                if (!string.IsNullOrEmpty(Pdf) && !string.IsNullOrEmpty(PayloadPath))
                {
                    return Path.Combine(PayloadPath, "pdf", Pdf);
                }

                return null;
            }
        }

        [JsonProperty("Playlist")]
        public List<MediaPlaylistItem> Items { get; set; }

        public string CoverImage
        {
            get
            {
                return Path.Combine(PayloadPath, "images", Cover);
            }
        }

        string _payloadPath = "";
        public string PayloadPath { 
            get {
                return _payloadPath;
            }

            set {
                _payloadPath = value;

                Items?.ForEach(obj => obj.PayloadPath = value);
            }
        }
    }
}
