/*
 * Plain data holder filled by Json.NET, where each property maps to a fixed server key through its
 * JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace ValroVan.Obderex
{
    /// <summary>
    /// Membership profile read from the custom/obderex-profile/ endpoint; JSON names come from the
    /// server.
    /// </summary>
    public class ObderexUserProfile
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "surname")]
        public string Surname { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        /// <summary>
        /// InsertCardNumber reads this flag after submitting a card to decide whether to show the
        /// invalid-card alert.
        /// </summary>
        [JsonProperty(PropertyName = "obderex_socioInRegola")]
        public bool IsMember { get; set; }

        [JsonProperty(PropertyName = "obderex_cin")]
        public string Cin { get; set; }

        [JsonProperty(PropertyName = "obderex_card")]
        public string CardNumber { get; set; }

        [JsonProperty(PropertyName = "obderex_message")]
        public string ObderexMessage { get; set; }

        /// <summary>
        /// Kept as the raw server string; nothing here parses it as a date.
        /// </summary>
        [JsonProperty(PropertyName = "obderex_scadenza")]
        public string Expiration { get; set; }

        [JsonProperty(PropertyName = "obderex_associazione")]
        public string Membership { get; set; }

        /// <summary>
        /// Json.NET converts the image string into a Uri, and a missing key leaves it null.
        /// </summary>
        [JsonProperty(PropertyName = "obderex_immagine")]
        public System.Uri CardImageUrl { get; set; }
    }
}
