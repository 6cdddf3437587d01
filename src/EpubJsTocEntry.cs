/*
 * Maps one table-of-contents entry from the JSON fields id, href and label, and its text form is
 * just the label, which may be null.
 */
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

namespace ValroVan
{
    public class EpubJsTocEntry
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("href")]
        public string Href;

        [JsonProperty("label")]
        public string Label;

        public override string ToString()
        {
            return Label;
        }
    }
}
