/*
 * Holds one aggregated row of a student's exercise statistics as the stats service returns it. The
 * nullable ids stay null when their keys are absent or null. Counts for closed and open exercises
 * are read into private properties and exposed only as summed totals.
 */
using Newtonsoft.Json;

namespace ValroVan.CyleDor {
    [JsonObject(MemberSerialization.OptIn)]
    public class MivomexStatEntry {
        public MivomexStatEntry() { }

        [JsonProperty(PropertyName = "libro_id")]
        public int? BookId { get; set; }
        [JsonProperty(PropertyName = "competenza_id")]
        public int? CompetenceId { get; set; }
        [JsonProperty(PropertyName = "livello_id")]
        public int? LevelId { get; set; }
        [JsonProperty(PropertyName = "lingua_id")]
        public int? LanguageId { get; set; }

        /// <summary>
        /// The average is read only from the closed-exercise key; open exercises contribute to the
        /// totals below but not to this value.
        /// </summary>
        [JsonProperty(PropertyName = "average_closed")]
        public double Average { get; set; }
        /// <summary>
        /// These counts are private, yet JsonProperty still opts them into deserialization, so they
        /// are filled from JSON while callers see only the sums.
        /// </summary>
        [JsonProperty(PropertyName = "totalsent_closed")]
        int TotalSentClosed { get; set; }
        [JsonProperty(PropertyName = "totalex_closed")]
        int TotalClosed { get; set; }
        [JsonProperty(PropertyName = "totalsent_open")]
        int TotalSentOpen { get; set; }
        [JsonProperty(PropertyName = "totalex_open")]
        int TotalOpen { get; set; }
        /// <summary>
        /// Example: 3 closed and 2 open exercises sent give a TotalSent of 5.
        /// </summary>
        public int TotalSent => TotalSentClosed + TotalSentOpen;
        public int Total => TotalClosed + TotalOpen;

        [JsonProperty(PropertyName = "sku")]
        public string Sku { get; set; }

        [JsonProperty(PropertyName = "nome_libro")]
        public string BookTitle { get; set; }
        [JsonProperty(PropertyName = "nome_livello")]
        public string LevelLabel { get; set; }
        [JsonProperty(PropertyName = "nome_lingua")]
        public string LanguageLabel { get; set; }
        [JsonProperty(PropertyName = "nome_competenza")]
        public string CompetenceLabel { get; set; }
    }
}
