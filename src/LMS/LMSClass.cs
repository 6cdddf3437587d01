/*
 * Data types for the learning-management part of the app: a fixed list of messaging services that
 * open a chat for a user id, plus JSON-mapped records for table-of-contents entries, classes and
 * per-product assessment statistics. Newtonsoft.Json fills the record types through their
 * JsonProperty names. ProductAssessmentsStats turns its raw counts into display values: visibility
 * flags, progress ratios and labels built from LocalizedStrings templates. Setting its Sku,
 * including during deserialization, also resolves the matching CatalogItem, so the catalog lookup
 * runs as soon as the productId field is read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ValroVan.LMS
{
    #region Objects

    /// <summary>
    /// A chat channel: a display label, the user metadata key paired with that channel, and the
    /// command that opens a conversation for a given id.
    /// </summary>
    public class MessagingService
    {
        public string Label;
        public string UserMetadataKey;
        /// <summary>
        /// Each command receives the id string from StartChat. The lambdas start an async
        /// Essentials call whose task is discarded, so Execute returns before the composer or
        /// browser appears.
        /// </summary>
        public Command<string> StartChatCommand;

        /// <summary>
        /// Shared static list of three channels. Email composes a message addressed to the id
        /// alone. WhatsApp and Messenger append the id, passed through
        /// StringUtils.EncodeUrlComponents, to their short-link base and open it in the external
        /// browser.
        /// </summary>
        public static List<MessagingService> Services = new List<MessagingService> {
            new MessagingService { Label = "Email", UserMetadataKey = "public_email", StartChatCommand = new Command<string>((userid) => Xamarin.Essentials.Email.ComposeAsync( new Xamarin.Essentials.EmailMessage { To = new List<string>(new string[] { userid }) } ))},
            new MessagingService { Label = "Whatsapp", UserMetadataKey = "public_whatsappID", StartChatCommand = new Command<string>((userid) => Xamarin.Essentials.Browser.OpenAsync("https://wa.me/" + StringUtils.EncodeUrlComponents(userid), Xamarin.Essentials.BrowserLaunchMode.External)) },
            new MessagingService { Label = "Facebook Messenger", UserMetadataKey = "public_facebookID", StartChatCommand = new Command<string>((userid) => Xamarin.Essentials.Browser.OpenAsync("https://m.me/" + StringUtils.EncodeUrlComponents(userid), Xamarin.Essentials.BrowserLaunchMode.External)) }
        };

        public void StartChat(string userid)
        {
            // A service with no command does nothing instead of throwing.
            StartChatCommand?.Execute(userid);
        }
    }

    /// <summary>
    /// One table-of-contents entry read from JSON. The page range is stored as given, with no check
    /// that StartPage is not after EndPage.
    /// </summary>
    public class LmsTocEntry
    {
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("startPage")]
        public int StartPage { get; set; }
        [JsonProperty("endPage")]
        public int EndPage { get; set; }
    }

    /// <summary>
    /// OptIn means only members carrying JsonProperty are read or written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class LmsClass
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "joinCode")]
        public string JoinCode { get; set; }
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Returning Name lets any control that shows the object as text display the class name; it
        /// yields null when Name is unset.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class ProductAssessmentsStats
    {
        /// <summary>
        /// Backing field, so the Sku setter can run the catalog lookup.
        /// </summary>
        string _sku;
        
        /// <summary>
        /// Bound to the JSON field productId rather than a sku field.
        /// </summary>
        [JsonProperty(PropertyName = "productId")]
        public string Sku
        {
            get
            {
                return _sku;
            }
            set
            {
                _sku = value;

                // Re-resolves CatalogItem on every assignment, so the two stay paired. The lookup
                // result is stored as returned, including whatever GetItem gives for an unknown
                // SKU.
                CatalogItem = CatalogManager.GetItem(null, _sku);
            }
        }

        /// <summary>
        /// Written only by the Sku setter.
        /// </summary>
        public CatalogItem CatalogItem { get; private set; }

        [JsonProperty(PropertyName = "questionsCount")]
        public int QuestionsCount { get; set; }
        [JsonProperty(PropertyName = "correctCount")]
        public int CorrectCount { get; set; }
        [JsonProperty(PropertyName = "assessmentsCount")]
        public int AssessmentsCount { get; set; }
        [JsonProperty(PropertyName = "completedCount")]
        public int CompletedCount { get; set; }
        /// <summary>
        /// Treated as milliseconds by TimeSpentLabel.
        /// </summary>
        [JsonProperty(PropertyName = "totalTime")]
        public double TotalTime { get; set; }

        [JsonProperty(PropertyName = "pagesCount")]
        public int PagesCount { get; set; }
        [JsonProperty(PropertyName = "pagesOpened")]
        public int PagesOpened { get; set; }

        [JsonProperty(PropertyName = "videoViewedCount")]
        public int VideoViewedCount { get; set; }
        [JsonProperty(PropertyName = "videoPlayCount")]
        public int VideoPlayCount { get; set; }

        /// <summary>
        /// Splits TotalTime (ms) into whole days, hours and minutes, then shows the two largest
        /// units. Example: 90,061,000 ms gives 1 day and leaves 3,661,000, which gives 1 hour and
        /// leaves 61,000, which gives 1 minute, so the label is "1d1h". 150,000 ms gives "2m",
        /// 30,000 ms gives "&lt;1m", and 0 gives "0m".
        /// </summary>
        public string TimeSpentLabel
        {
            get
            {
                var timeSpentLabel = "";
                double msec = TotalTime;
                double days = System.Math.Floor(msec / (1000 * 60 * 60 * 24));
                msec -= days * (1000 * 60 * 60 * 24);
                double hours = System.Math.Floor(msec / (1000 * 60 * 60));
                msec -= hours * (1000 * 60 * 60);
                double minutes = System.Math.Floor(msec / (1000 * 60));
                
                // Minutes are dropped once days appear, and seconds are never shown.
                if (days > 0)
                    timeSpentLabel = string.Format("{0}d{1}h", days, hours);
                else if (hours > 0)
                    timeSpentLabel = string.Format("{0}h{1}m", hours, minutes);
                else if (msec > 0 && msec < (1000 * 60))
                    timeSpentLabel = "<1m";
                else
                    timeSpentLabel = string.Format("{0}m", minutes);

                // The unit string is inserted into the localized TimeSpentX template.
                return string.Format(LocalizedStrings.TimeSpentX, timeSpentLabel);
            }
        }

        /// <summary>
        /// Each Visible flag is true only when its matching denominator is positive, so the bar and
        /// label can be hidden when there is nothing to measure.
        /// </summary>
        public bool PagesProgressVisible
        {
            get
            {
                return PagesCount > 0;
            }
        }

        /// <summary>
        /// Fraction of pages opened. A PagesCount of zero or less returns 0.0 instead of dividing.
        /// Example: 15 of 60 pages gives 0.25. The ratio is not clamped, so PagesOpened above
        /// PagesCount gives more than 1.
        /// </summary>
        public double PagesProgressValue
        {
            get
            {
                if (PagesCount <= 0)
                    return 0.0;

                return (double)PagesOpened / (double)PagesCount;
            }
        }

        public string PagesProgressLabel
        {
            get
            {
                return string.Format(LocalizedStrings.PagesOpenedXofX, PagesOpened, PagesCount);
            }
        }

        public bool AssessmentsProgressVisible
        {
            get
            {
                return AssessmentsCount > 0;
            }
        }
        
        /// <summary>
        /// Same pattern for assessments: CompletedCount over AssessmentsCount, or 0.0 when there
        /// are none.
        /// </summary>
        public double AssessmentsProgressValue
        {
            get
            {
                if (AssessmentsCount <= 0)
                    return 0.0;
                    
                return (double)CompletedCount / (double)AssessmentsCount;
            }
        }

        public string AssessmentsProgressLabel
        {
            get
            {
                return string.Format(LocalizedStrings.AssessmentsCompletedXofX, CompletedCount, AssessmentsCount); ;
            }
        }

        public bool CorrectProgressVisible
        {
            get
            {
                return QuestionsCount > 0;
            }
        }

        /// <summary>
        /// Correct answers over questions, or 0.0 when QuestionsCount is not positive. For example,
        /// 7 of 10 gives 0.7.
        /// </summary>
        public double CorrectProgressValue
        {
            get
            {
                if (QuestionsCount <= 0)
                    return 0.0;

                return (double)CorrectCount / (double)QuestionsCount;
            }
        }

        public string CorrectProgressLabel
        {
            get
            {
                return string.Format(LocalizedStrings.CorrectAnswersXofX, CorrectCount, QuestionsCount);
            }
        }

        /// <summary>
        /// Visibility is keyed to VideoPlayCount. The label passes VideoViewedCount and then
        /// VideoPlayCount as its two template arguments.
        /// </summary>
        public bool VideoViewedVisible
        {
            get
            {
                return VideoPlayCount > 0;
            }
        }

        public string VideoViewedLabel
        {
            get
            {
                return string.Format(LocalizedStrings.VideosPlayedX, VideoViewedCount, VideoPlayCount);
            }
        }
    }
    #endregion
}
