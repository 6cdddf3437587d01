/*
 * Holds one reading position read from JSON: a CFI, a percentage, an href and a label.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Newtonsoft.Json;

namespace ValroVan
{
    public class EpubJsLocation
    {
        [JsonProperty("cfi")]
        public string Cfi { get; set; }

        [JsonProperty("percentage")]
        public double Percentage { get; set; }

        [JsonProperty("href")]
        public string Href { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        /// <summary>
        /// A null, empty or whitespace label shows the localized untitled text instead.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Label) ? LocalizedStrings.Untitled : Label;
    }
}
