/*
 * Groups localized versions of one playlist under string keys and passes a payload folder down to
 * each version, which passes it on to its items. As with the playlist, PayloadPath must be set
 * after Localizations is filled.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValroVan
{
    public class MediaPlaylistContainer
    {
        public string Author { get; set; }

        public Dictionary<string, MediaPlaylist> Localizations { get; set; }

        public MediaPlaylist Current
        {
            get
            {
                if (!(Localizations?.Count > 0))
                {
                    return null;
                }

                // Picks whichever entry the dictionary enumerates first. A null or empty
                // dictionary gives null.
                return Localizations.FirstOrDefault().Value;
            }
        }

        string _payloadPath = "";
        public string PayloadPath
        {
            get
            {
                return _payloadPath;
            }

            set
            {
                _payloadPath = value;
                Localizations?.Values.ToList().ForEach(obj => obj.PayloadPath = value);
            }
        }
    }
}
