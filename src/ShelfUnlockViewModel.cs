/*
 * Drives the unlock screen for one catalog item, exposing which unlock routes (sample, in-app
 * purchase, subscription, coupon, questionnaire) are offered and a command for each. Availability
 * flags combine the item's data with the app configuration and the managers' switches, while the
 * sample button label follows the download state of the item's proof. The view must call
 * OnViewPresented to start listening for catalog notifications and OnViewDismissed to stop.
 * Purchase, coupon and questionnaire flows first pass through CheckLoginAndReroute, then record
 * the unlock remotely and locally before raising ClosingRequest and asking the parent page to
 * fetch the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Input;
using System.Diagnostics;

using Xamarin.Forms;
using Acr.UserDialogs;
using Plugin.StoreReview;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ItemStatus = ValroVan.CatalogItem.Status;


namespace ValroVan
{
    /// <summary>
    /// Binding context for the unlock view; the parameterless constructor leaves every command null
    /// and the parent page unset, so only the two-argument constructor yields a usable instance.
    /// </summary>
    public class ShelfUnlockViewModel : INotifyPropertyChanged
    {

        /*
         *  EVENTS
         */ 
        
        public event EventHandler ClosingRequest;
        /// <summary>
        /// Raised only by the SampleBtnLabel setter; every other property is computed on read or
        /// set once in the constructor and never notifies.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        /*
         *  PROPERTIES
         */

        // editable properties

        public CatalogItem Item { get; set; }

        // computed properties
        
        public bool IsSampleAvailable
        {
            // A proof identifier alone is not enough; the configuration switch must also be on.
            get { return !String.IsNullOrEmpty(Item?.ProofId) && App.Config.Shelf.UI.Unlock.Proof.Enabled; }
        }
        
        public bool IsPurchaseAvailable
        {
            // A null item counts as not purchasable through the null-conditional fallback to
            // false.
            get { return (Item?.InAppPurchaseAvailable ?? false) && App.Config.Shelf.UI.Unlock.InAppPurchase.Enabled; }
        }
        
        public bool IsSubscriptionAvailable
        {
            get { return SubscriptionsManager.Enabled && App.Config.Shelf.UI.Unlock.Subscription.Enabled; }
        }
        public bool IsCouponAvailable
        {
            get { return CouponsManager.Enabled && App.Config.Shelf.UI.Unlock.Coupons.Enabled; }
        }

        public bool IsUnlockWithQuestionsAvailable
        {
            get
            {
                // Short-circuits before parsing, so a missing item, blank metadata or a disabled
                // switch never reaches the JSON parser.
                if (Item == null || String.IsNullOrWhiteSpace(Item.CustomJsonMetadata) || !App.Config.Shelf.UI.Unlock.Questions.Enabled)
                {
                    return false;
                }

                // The metadata is parsed again on every read, and malformed JSON makes
                // JObject.Parse throw out of this getter.
                var jsonItem = JObject.Parse(Item.CustomJsonMetadata);
                // Only the "questions" key decides availability here, and an empty array counts
                // the same as a missing key.
                var jsonQuestions = jsonItem.SelectToken("questions")?.ToObject<List<QuestionnaireItem>>();

                return jsonQuestions != null && jsonQuestions.Count > 0;
            }
        }

        // reative properties

        private String _sampleBtnLabel = LocalizedStrings.GetSample;
        public string SampleBtnLabel
        {
            get { return _sampleBtnLabel; }
            set
            {
                // Assigning the current value again raises no PropertyChanged event, so repeated
                // progress updates with the same text do not redraw the view.
                if(_sampleBtnLabel != value)
                {
                    _sampleBtnLabel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SampleBtnLabel)));
                }
            }
        }


        protected WeakReference<ShelfPage> _parentPage = null;
        protected ShelfPage ParentPage
        {
            // Held weakly so this view model does not keep the page alive; once the page has been
            // collected this returns null.
            get { return _parentPage != null && _parentPage.TryGetTarget(out var outValue) ? outValue : null; }
        }

        public string ItemTitle
        {
            get { return Item != null ? Item.Title : "Title"; }
        }

        public string ItemLocalizedPrice
        {
            // Falls back to the generic purchase text when no localized price is known, e.g.
            // before store prices are loaded into the item.
            get { return (Item == null || String.IsNullOrEmpty(Item.LocalizedPrice)) ? LocalizedStrings.Purchase : Item.LocalizedPrice; }
        }

        public string UnlockScreenTitle
        {
            // Fixed in the constructor from the item's payload format and never changed afterward.
            get; private set;
        }

        public string UnlockScreenInAppPurchaseLabel
        {
            get; private set;
        }

        /*
         *  COMMANDS
         */ 

        public Xamarin.Forms.Command OnClosingRequestCommand { get; private set; }

        public Xamarin.Forms.Command GetSampleCommand { get; private set; }

        public Xamarin.Forms.Command PurchaseItemCommand { get; private set; }

        public Xamarin.Forms.Command StartSubscriptionCommand { get; private set; }

        public Xamarin.Forms.Command UnlockWithQuestionsCommand { get; private set; }

        public Xamarin.Forms.Command RedeemCouponCommand { get; private set; }



        /*
         *  METHODS
         */ 
        
        public ShelfUnlockViewModel() { }

        public ShelfUnlockViewModel(CatalogItem itemToUnlock, ShelfPage parentPage)
        {
            Item = itemToUnlock;
            // The parent page is reached later through ParentPage, which may yield null if the
            // page has gone.
            _parentPage = new WeakReference<ShelfPage>(parentPage);

            OnClosingRequestCommand = new Command(() =>
                {
                    ClosingRequest?.Invoke(this, EventArgs.Empty);
                }
            );

            GetSampleCommand = new Command(() =>
                {
                    this.ParentPage?.PerformProofDefaultAction(Item);
                }
            );

            PurchaseItemCommand = new Command(async () =>
                {
                    await PurchaseItem();
                }
            );

            StartSubscriptionCommand = new Command(async () =>
                {
                    await ManageSubscription();
                }
            );

            UnlockWithQuestionsCommand = new Command(async () =>
                {
                    await UnlockWithQuestionnaire();
                }
            );
            
            RedeemCouponCommand = new Command(async () =>
                {
                    await RedeemCoupon();
                }
            );


            // Runs after the commands exist and sets the initial sample label; it reads Item.Id,
            // so the constructor needs a non-null item.
            OnItemUpdated(Item.Id, Item);
            // An "audio-playlist" payload switches both the title and the purchase label to their
            // audiobook wording.
            UnlockScreenTitle = (Item.PayloadFormat == "audio-playlist") ? LocalizedStrings.UnlockScreenTitleAudiobook : LocalizedStrings.UnlockScreenTitle;
            UnlockScreenInAppPurchaseLabel = (Item.PayloadFormat == "audio-playlist") ? LocalizedStrings.UnlockScreenInAppPurchaseLabelAudiobook : LocalizedStrings.UnlockScreenInAppPurchaseLabel;
        }

        public void OnViewPresented(View view = null)
        {
            // Refreshes the label first, since the item may have changed while the view was
            // hidden.
            OnItemUpdated(Item.Id);

            Notifications.Subscribe(this, Notifications.Message.CatalogItemStatusChanged, null, (o, args) =>
            {
                var itemId = o as String;
                // Status changes for the item itself or for its proof both affect the sample
                // label; any other identifier is ignored.
                if (String.IsNullOrEmpty(itemId) || (itemId != Item.Id && itemId != Item.ProofId))
                {
                    return;
                }

                try
                {
                    this.OnItemUpdated(Item.Id);
                }
                catch (Exception e)
                {
                    // Exceptions are only logged so that a failed refresh cannot break the
                    // notification dispatch.
                    Debug.WriteLine(e.ToString());
                }
            }, true);

            Notifications.Subscribe(this, Notifications.Message.CatalogOperationProgressChanged, null, (o, args) =>
            {
                // Since && binds tighter than ||, this returns unless the payload is a fetch
                // operation and it targets either the item or its proof.
                if (!(o is CatalogOperationFetchItemBase catalogOperation) || Item == null || catalogOperation.CatalogItemId != Item.Id && catalogOperation.CatalogItemId != Item.ProofId)
                {
                    return;
                }

                try
                {
                    // Passing the operation lets OnItemUpdated use its progress directly instead
                    // of looking it up again.
                    this.OnItemUpdated(Item.Id, Item, catalogOperation);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.ToString());
                }
            }, true);
        }

        public void OnViewDismissed(View view = null)
        {
            Notifications.Unsubscribe(this, Notifications.Message.CatalogItemStatusChanged);
            Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationProgressChanged);
        }

        private void OnItemUpdated(string itemid, CatalogItem cachedItem = null, CatalogOperation cachedOperation = null)
        {
            // Items without a proof never change the label, so it keeps its initial sample text.
            if(String.IsNullOrEmpty(Item.ProofId))
            {
                return;
            }

            ItemStatus status = CatalogManager.GetItemStatus(itemid, cachedItem, cachedOperation);
            if(status == ItemStatus.OperationInProgressStoppable)
            {
                var opForCurrentItem = cachedOperation ?? CatalogManager.GetCatalogItemCurrentOperation(itemid);
                if (opForCurrentItem == null)
                {
                    return;
                }

                // Progress is a fraction; for example 0.374 becomes Math.Round(37.4) = 37 and the
                // label reads "37%".
                SampleBtnLabel = String.Format("{0}%", Math.Round(opForCurrentItem.Progress * 100));
            }
            else if (status == ItemStatus.OperationInProgressUnstoppable)
            {
                var opForCurrentItem = cachedOperation ?? CatalogManager.GetCatalogItemCurrentOperation(itemid);
                if (opForCurrentItem == null)
                {
                    return;
                }

                // Operations that cannot be stopped report a text message instead of a percentage.
                SampleBtnLabel = opForCurrentItem.ProgressMessage;
            }
            else
            {
                var item = cachedItem ?? CatalogManager.GetItem(itemid);
                var proofItem = (cachedItem == null) ? CatalogManager.GetItem(item.ProofId) : null;

                // When nothing is in progress the label depends only on the proof: readable proofs
                // offer to read it, anything else offers to get it.
                ItemStatus proofStatus = CatalogManager.GetItemStatus(item.ProofId);
                if (proofStatus == ItemStatus.Readable)
                {
                    // show button with same action of ProofItemButton
                    SampleBtnLabel = LocalizedStrings.ReadSample;
                }
                else
                {
                    // show button with same action of ProofItemButton
                    SampleBtnLabel = LocalizedStrings.GetSample;
                }
            }
        }

        /// <summary>
        /// Returns true in the first element when the caller must stop: no internet, or the login
        /// page was shown and did not succeed; the second element is null on every path here.
        /// </summary>
        protected async Task<(bool, ShelfUnlockViewModel)> CheckLoginAndReroute()
        {
            if (!DeviceManager.InternetAvailable)
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
                return (true, null);
            }

            if (!String.IsNullOrEmpty(LoginManager.CurrentUser))
            {
                return (false, null);
            }

            // Notifications are dropped while the login page is shown and restored afterward, and
            // OnViewPresented also refreshes the sample label.
            OnViewDismissed();
            var loginResult = await LoginManager.Current.DisplayLoginPageAsync();
            OnViewPresented();

            return (!loginResult, null);
        }

        protected async Task PurchaseItem()
        {

            // Login is checked before buying only when login is enabled and required for in-app
            // purchases.
            if (LoginManager.Enabled && LoginManager.LoginRequired.InAppPurchases)
            {
                var (shouldReroute, rerouteTopViewModel) = await CheckLoginAndReroute();
                rerouteTopViewModel?.PurchaseItem();

                if (shouldReroute)
                {
                    return;
                }
            }

            try
            {			    
                {
    				if(!await NativeStoreManager.Current.CanMakePayments())
                    {
                        UIManager.Current.DisplayAlert(LocalizedStrings.Error, LocalizedStrings.PaymentsBlockedForUserOrDevice, null);
                        return;
                    }
    
    				var purchaseInfo = "";
    				
                    using (UIManager.Current.Loading(""))
                    {
    					PurchaseInfo purchase = await NativeStoreManager.Current.PurchaseProduct(Item.SkuForIAP);
    					// A missing purchase or empty receipt ends the flow silently without alert
    					// or authorization.
    					if (purchase == null || String.IsNullOrEmpty(purchase.Receipt))
                        {
    						return;
    					}
    					
    					purchaseInfo = purchase.Receipt;
    				}    					
                    
                    using (UIManager.Current.Loading(""))
                    {
                        try
                        {
                            // The receipt is sent to the backend before local authorization, so a
                            // backend error leaves the item locked on the device.
                            await ShelfCmsBackend.Current.SetItemPurchaseReceipt(Item, purchaseInfo);
                        }
                        catch(Exception exc)
                        {
                            UIManager.Current.DisplayAlert(LocalizedStrings.Error, exc.Message);
                            return;
                        }
                    }

                    CatalogManager.SetProductAuthorization(new ProductAuth(Item.Sku), true);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the store calls and anything else not handled above,
                // showing the message and keeping the screen open.
                UIManager.Current.DisplayAlert(LocalizedStrings.Error, ex.Message);
                return;
            }

            // Closing is requested first, then the parent page fetches the now authorized item.
            this.ClosingRequest?.Invoke(this, EventArgs.Empty);
            await this.ParentPage.FetchItem(Item);
        }

        protected async Task ManageSubscription()
        {
            // With no parent page this awaits an already completed task, so the command does
            // nothing.
            await (this.ParentPage?.ManageSubscription() ?? Task.CompletedTask);
        }

        protected async Task RedeemCoupon()
        {
            // Unlike purchases, coupon redemption always goes through the login check.
            var (shouldReroute, rerouteTopViewModel) = await CheckLoginAndReroute();
            rerouteTopViewModel?.RedeemCoupon();
            if (shouldReroute)
            {
                return;
            }

            var fetched = await this.ParentPage.RedeemCouponCode(false);
            // The screen closes only when the parent page reports that the coupon led to a fetch.
            if(fetched)
            {
                this.ClosingRequest?.Invoke(this, EventArgs.Empty);
            }
        }

        protected async Task UnlockWithQuestionnaire ()
        {

            var (shouldReroute, rerouteTopViewModel) = await CheckLoginAndReroute();
            rerouteTopViewModel?.UnlockWithQuestionnaire();

            if (shouldReroute)
            {
                return;
            }

            var questions = new List<QuestionnaireItem>();

            try
            {
                var jsonItem = JObject.Parse(Item.CustomJsonMetadata);
                // "unlockQuestions" takes priority, and "questions" is used only when that key is
                // absent.
                var jsonQuestions = jsonItem.SelectToken("unlockQuestions")?.ToObject<List<QuestionnaireItem>>();

                if (jsonQuestions == null)
                {
                    jsonQuestions = jsonItem.SelectToken("questions").ToObject<List<QuestionnaireItem>>();
                }

                // Up to three distinct questions are drawn at random; removing each pick prevents
                // repeats, e.g. five candidates yield three and two candidates yield both.
                var countOfQuestionsToAdd = Math.Min(3, jsonQuestions.Count);
                for (int i = 0; i < countOfQuestionsToAdd; i++)
                {
                    var index = new Random().Next(0, jsonQuestions.Count);
                    questions.Add(jsonQuestions[index]);
                    jsonQuestions.RemoveAt(index);
                }
            }
            catch (Exception)
            {
                // Any parse or lookup failure, such as neither key being present, ends the flow
                // silently.
                return;
            }

            for (var questionIndex = 0; questionIndex < questions.Count; ++questionIndex)
            {
                var question = questions[questionIndex];
                var promptresult = await UserDialogs.Instance.PromptAsync(new PromptConfig
                {
                    Title = (questions.Count > 1) ? String.Format("Domanda {0} di {1}", questionIndex + 1, questions.Count) : null,
                    Message = question.Question,
                    OnTextChanged = (args) =>
                    {
                        // Input is shown in upper case as it is typed; the checks below compare
                        // without regard to case.
                        args.Value = args.Value.ToUpper();
                    },
                    OkText = LocalizedStrings.OK,
                    CancelText = LocalizedStrings.Cancel,
                    InputType = InputType.Default
                });

                // Cancelling or leaving the answer empty stops the whole questionnaire without a
                // message.
                if (!promptresult.Ok || String.IsNullOrEmpty(promptresult.Text))
                {
                    return;
                }

                // When the question lists several answers the typed text is checked against that
                // list; otherwise it must equal the single answer, ignoring case.
                if (!((question.Answers != null && question.Answers.ToLower().Contains(promptresult.Text.ToLowerInvariant()))
                    || (question.Answers == null && promptresult.Text.Equals(question.Answer, StringComparison.CurrentCultureIgnoreCase))))
                {
                    UIManager.Current.DisplayAlert("Risposta Errata");
                    return;
                }
            }
                        
            using (UIManager.Current.Loading(""))
            {
                try
                {
                    // The questions asked are serialized as the receipt with the type "questions",
                    // then the product is authorized locally only if that call succeeds.
                    await CatalogManager.RemoteCatalog.SetItemPurchaseReceipt(Item, JsonConvert.SerializeObject(questions), "questions");
                    CatalogManager.SetProductAuthorization(new ProductAuth(Item.Sku), true);
                }
                catch (Exception exc)
                {
                    UIManager.Current.DisplayAlert(LocalizedStrings.Error, exc.Message);
                    return;
                }
            }

            this.ClosingRequest?.Invoke(this, EventArgs.Empty);
            await this.ParentPage.FetchItem(Item);
        }


        /// <summary>
        /// Mirrors one entry of the questions arrays in the item metadata, mapping the JSON keys
        /// question, answer and answers.
        /// </summary>
        struct QuestionnaireItem
        {
            [JsonProperty("question")]
            public String Question { get; set; }

            [JsonProperty("answer")]
            public String Answer { get; set; }

            [JsonProperty("answers")]
            public List<String> Answers { get; set; }
        }

    }

}
