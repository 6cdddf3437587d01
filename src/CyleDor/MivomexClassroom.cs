/*
 * Holds one classroom as the stats service returns it, mapping its JSON keys onto properties, with
 * the teacher as a nested object. ToString builds a label from the name, the language and the
 * teacher's full name.
 */
using System.Linq;
using Newtonsoft.Json;

namespace ValroVan.CyleDor {
    /// <summary>
    /// OptIn means only members carrying JsonProperty are read or written, so any property added
    /// without the attribute stays out of the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MivomexClassroom {
        public MivomexClassroom() { }

        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }
        [JsonProperty(PropertyName = "nome")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
        [JsonProperty(PropertyName = "iso")]
        public string LanguageCode { get; set; }

        public class MivomexProfessor {
            [JsonProperty(PropertyName = "nome")]
            public string Name { get; set; }
            [JsonProperty(PropertyName = "cognome")]
            public string Surname { get; set; }
            [JsonProperty(PropertyName = "email")]
            public string Email { get; set; }
            [JsonProperty(PropertyName = "username")]
            public string UserUid { get; set; }

            public MivomexProfessor() { }
        }

        [JsonProperty(PropertyName = "Docente")]
        public MivomexProfessor Professor { get; set; }

        public override string ToString() {
            // The display name comes from the remote catalog's localization whose code matches; if
            // that name is null, the raw language code is shown instead.
            var language = CatalogManager.RemoteCatalog.GetAvailableLocalizations().FirstOrDefault(l => l.Code == LanguageCode).DisplayName ?? LanguageCode;
            return $"{Name} ({language}) - Prof. {Professor.Name} {Professor.Surname}";
        }
    }
}
