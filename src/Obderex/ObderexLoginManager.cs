/*
 * Extends the classic login with a membership card tied to the user's account. The two static
 * validators check a card number and a one-letter code, both at signup and from the profile
 * screen. GetObderexProfile reads the member profile and SendUserCardInfo posts the card data.
 * Both use the same custom/obderex-profile/ path under the backend's base URL and authenticate
 * with the current session token and user name. Both reach the backend through a cast to
 * ShelfBackend and read the user from the static LoginManager.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web;
using Acr.UserDialogs;
using Newtonsoft.Json;
using ValroVan;
using ValroVan.Obderex;
using Xamarin.Forms;

namespace ValroVan.Obderex
{
    /*
     * Override the common obderex methods, adding a custom login to the obderex profile that registers the
     * card info and retrieves the member's status
     * */
    public class ObderexLoginManager : ClassicLoginManager
    {
        /// <summary>
        /// The as cast yields null when Backend is not a ShelfBackend, and both HTTP methods
        /// dereference it for the URL and the token.
        /// </summary>
        ShelfBackend ObderexBackend => Backend as ShelfBackend;
        string CurrentUser => LoginManager.CurrentUser;

        public ObderexLoginManager()
        {
        }

        /// <summary>
        /// This override and the logout one only forward to the base class.
        /// </summary>
        public override async Task<bool> DisplayLoginPageAsync()
        {
            return await base.DisplayLoginPageAsync();
        }

        public override async Task<bool> DisplayLogoutPageAsync()
        {
            return await base.DisplayLogoutPageAsync();
        }

        public override async Task DisplayUserProfilePageAsync()
        {
            // Opens ObderexProfileView as a popup titled with the Account string, in place of the
            // base profile page.
            await UIManager.Current.PushPopup(new ObderexProfileView(), LocalizedStrings.Account);
        }

        public override async Task<bool> ValidateSignupData(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null)
        {
            // Metadata must be non-null and hold both keys, since the indexer throws when either
            // is missing.
            var cardNumber = metadata["cardNumber"];
            var cardCin = metadata["cardCin"];

            // Card data is optional. With both values empty, signup passes unchecked, but once
            // either is given both must validate, so number 1234567 with an empty code fails.
            if (!string.IsNullOrEmpty(cardNumber) || !string.IsNullOrEmpty(cardCin)) {
                if (ValidateObderexCardNumber(ref cardNumber) && ValidateObderexCardCin(ref cardCin)) {
                    // Writes the normalized values back, so the code reaches signup in upper case.
                    metadata["cardNumber"] = cardNumber;
                    metadata["cardCin"] = cardCin;
                }
                else {
                    UIManager.Current.DisplayAlert(
                    LocalizedStrings.TciInvalidCardData,
                    LocalizedStrings.TciInvalidCardDataExplanation);
                    return false;
                }
            }

            return true;
        }

        public async Task<ObderexUserProfile> GetObderexProfile()
        {
            if (string.IsNullOrEmpty(CurrentUser))
                return null;

            var request = Path.Combine(ObderexBackend.BaseUrl, "custom/obderex-profile/");

            try {
                using (HttpClient client = new HttpClient()) {
                    // ParseQueryString on an empty string returns a collection whose ToString
                    // URL-encodes the pairs as token=...&username=....
                    var query = HttpUtility.ParseQueryString(string.Empty);
                    query.Add("token", ObderexBackend.SessionToken);
                    query.Add("username", CurrentUser);

                    var response = await client.GetAsync(string.Format("{0}?{1}", request, query));

                    string responseContent = await response.Content.ReadAsStringAsync();

                    // This throw lands in the catch below, so an HTTP error, a network failure or
                    // unreadable JSON all return null, just like a missing user.
                    if (!response.IsSuccessStatusCode) {
                        // If user is not logged, don't worry
                        throw new System.Exception(string.Format("custom/obderex-profile/ HTTP Error {0}", response.StatusCode));
                    }

                    return JsonConvert.DeserializeObject<ObderexUserProfile>(responseContent);
                }
            }
            catch (System.Exception) {
                return null;
            }
        }

        /// <summary>
        /// Returns true on success and throws otherwise, so callers must catch.
        /// </summary>
        public async Task<bool> SendUserCardInfo(string cardNumber, string cardCin)
        {
            using (HttpClient client = new HttpClient()) {
                // Metadata travels as a JSON object string inside the form body, using the same
                // cardNumber and cardCin keys that ValidateSignupData reads.
                var pv = new FormUrlEncodedContent(new[] {
                    new KeyValuePair<string, string>("token", ObderexBackend.SessionToken),
                    new KeyValuePair<string, string>("username", CurrentUser),
                    new KeyValuePair<string, string>("metadata",
                        JsonConvert.SerializeObject(
                            new Dictionary<string, string> {
                                { "cardNumber", cardNumber },
                                { "cardCin", cardCin }
                            }))
                });

                var response = await client.PostAsync(Path.Combine(ObderexBackend.BaseUrl, "custom/obderex-profile/"), pv);

                string responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                    return true;

                // On 409 Conflict the response body is used as a localization key, and its
                // localized text becomes the exception message.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict) {
                    throw new System.Exception(LocalizedStrings.GetValue(responseContent));
                }

                throw new System.Exception(string.Format("HTTP Error {0}", response.StatusCode));
            }
        }

        /// <summary>
        /// Accepts exactly seven digits: 1234567 passes, while 123456, 12a4567, null and empty all
        /// fail.
        /// </summary>
        public static bool ValidateObderexCardNumber(ref string cardNumber)
        {
            if (!string.IsNullOrEmpty(cardNumber)) {
                if (cardNumber.ToCharArray().All(x => char.IsDigit(x)))
                    return cardNumber.Length == 7;
            }

            return false;
        }

        /// <summary>
        /// Accepts exactly one letter, and upper-cases the ref argument even when validation fails:
        /// b becomes B and passes, ab becomes AB and fails, and null stays null.
        /// </summary>
        public static bool ValidateObderexCardCin(ref string cin)
        {
            var rslt = false;

            if (!string.IsNullOrEmpty(cin) && cin.ToCharArray().All(x => char.IsLetter(x))) {
                rslt = cin.Length == 1;
            }

            cin = cin?.ToUpperInvariant();

            return rslt;
        }
    }
}
