/*
 * Shows one catalog page in a hybrid web view and keeps it in step with the catalog.
 * LoadContentForPage binds the page, renders HTML off the main thread through Razor templates that
 * use this view as their model, and loads it with the page theme's folder as its base. Page script
 * sends JSON-RPC messages to OnReceivedJsonRpcCall, which drops repeated taps and turns each
 * method into an event or a direct UI call. Between Presented and Dismissed the view listens for
 * item status and operation progress notifications and pushes changes into the page through script
 * calls. The parent page is held weakly, so ShelfPage, Catalog and Theme become null once it is
 * collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using XLabs.Serialization;

namespace ValroVan
{
    /// <summary>
    /// Also serves as the model for its own templates: the base template reads BoundPage,
    /// ContentTopPadding, Catalog and HtmlFlowDirection, and calls RenderHead and RenderSections
    /// back on this instance.
    /// </summary>
    public class ShelfPageContentView : HybridWebView, IPresentableDismissableView
    {
        #region Template Bound Properties
        CatalogPage _boundPage;
        /// <summary>
        /// Setting a page fills ItemRefs with the page's item ids and RelatedItemRefs with those
        /// ids plus each item's ProofId and OriginalId, so notifications about a proof or original
        /// copy still match this page. Example: a page holding item "a" whose OriginalId is "b"
        /// gives ItemRefs ["a"] and RelatedItemRefs ["a","b"].
        /// </summary>
        public CatalogPage BoundPage
        {
            get { return _boundPage; }
            private set
            {
                // Reference comparison; binding the same page again does not rebuild the lists.
                if(_boundPage == value) return;

                _boundPage = value;
                OnPropertyChanged(nameof(BoundPage));

                if(value != null)
                {
                    ItemRefs = _boundPage.GetAllItemRefs();
                    RelatedItemRefs.AddRange(ItemRefs);

                    foreach (string itemid in ItemRefs)
                    {
                        var item = CatalogManager.GetItem(itemid);
                        // Ids the catalog cannot resolve still stay in both lists; they just add
                        // no related ids.
                        if (item == null) continue;

                        // The Contains checks keep an id from being added twice when several items
                        // share a proof or an original.
                        if (!string.IsNullOrEmpty(item.ProofId) && !RelatedItemRefs.Contains(item.ProofId)) RelatedItemRefs.Add(item.ProofId);
                        if (!string.IsNullOrEmpty(item.OriginalId) && !RelatedItemRefs.Contains(item.OriginalId)) RelatedItemRefs.Add(item.OriginalId);
                    }
                }
                else
                {
                    // A null page resets both lists to fresh empty lists rather than null, so
                    // Contains and foreach callers need no null check.
                    ItemRefs = new List<string>();
                    RelatedItemRefs = new List<string>();
                }
            }
        }

        List<string> _itemRefs = new List<string>();
        public List<string> ItemRefs
        {
            get { return _itemRefs; }
            private set {
                // object.Equals on lists compares references, so a new list with the same contents
                // still raises the change notification.
                if(object.Equals(ItemRefs, value)) return;

                _itemRefs = value;
                OnPropertyChanged(nameof(ItemRefs));
            }
        }

        List<string> _relatedItemRefs = new List<string>();
        public List<string> RelatedItemRefs
        {
            get { return _relatedItemRefs; }
            private set
            {
                if (object.Equals(RelatedItemRefs, value)) return;

                _relatedItemRefs = value;
                OnPropertyChanged(nameof(RelatedItemRefs));
            }
        }

        int _contentTopPadding = 0;
        /// <summary>
        /// The base template writes a spacer div of this height in pixels only when the value is
        /// above zero, so it must be set before rendering to take effect.
        /// </summary>
        public int ContentTopPadding
        {
            get { return _contentTopPadding; }
            set
            {
                if(_contentTopPadding == value) return;

                _contentTopPadding = value;
                OnPropertyChanged(nameof(ContentTopPadding));
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Each event is raised from OnReceivedJsonRpcCall on the main thread, in answer to a
        /// method name sent by the page script.
        /// </summary>
        public event EventHandler OnWindowLoad;
        public event EventHandler OnRedeemCouponCode;
        public event EventHandler<string> OnStartSubscription;
        public event EventHandler OnDisplayAboutScreen;
        public event EventHandler<(string, bool)> OnPageLinkClicked;
        public event EventHandler<string> OnDetailLinkClicked;
        public event EventHandler<string> OnActionLinkClicked;
        public event EventHandler<string> OnOpenItemActionsMenu;
        public event EventHandler<bool> OnSetHeaderVisibility;

        #endregion

        #region Objects
        /// <summary>
        /// Held weakly so this view does not keep its parent page alive.
        /// </summary>
        readonly WeakReference _parentShelfPage;
        public ShelfPage ShelfPage
        {
            get
            {
                if (_parentShelfPage == null || !_parentShelfPage.IsAlive) return null;
                return _parentShelfPage.Target as ShelfPage;
            }
        }

        public CatalogManager Catalog
        {
            get { return ShelfPage?.Catalog; }
        }

        public ThemeManager Theme
        {
            get { return ShelfPage?.Theme; }
        }

        /// <summary>
        /// Written into the html element's dir attribute by the base template.
        /// </summary>
        public string HtmlFlowDirection
        {
            get
            {
                if (App.CurrentFlowDirection == FlowDirection.RightToLeft) return "rtl";
                return "ltr";
            }
        }
        #endregion

        public ShelfPageContentView(ShelfPage parentPage)
        {
            _parentShelfPage = new WeakReference(parentPage);

            // Routes every message from the page script to OnReceivedJsonRpcCall.
            RegisterAction(OnReceivedJsonRpcCall);

            if(Device.RuntimePlatform == Device.Android)
            {
                SetValue(AutomationProperties.IsInAccessibleTreeProperty, true);
            }
        }

        /// <summary>
        /// Tap-filter state read and written by OnReceivedJsonRpcCall.
        /// </summary>
        string lastTapMethod = "";
        long lastTapTime = 0;
        public void Presented()
        {
            IsPresented = true;
            // Zeroing the time makes the first call after presenting pass the duplicate check.
            lastTapTime = 0;
            lastTapMethod = "";
            // Refreshes every item on presentation because no notifications are received while
            // dismissed.
            UpdateItemsDisplay();

            Notifications.Subscribe(this, Notifications.Message.CatalogItemStatusChanged, null, (o, args) =>
            {
                string itemref = o as string;
                if (string.IsNullOrEmpty(itemref)) return;

                if (RelatedItemRefs.Contains(itemref)) // only if we're bound to this item (or a related)
                {
                    // Passes no cached item, so the item is looked up again from the catalog.
                    UpdateItemDisplay(itemref, null);
                }
            }, true);

            Notifications.Subscribe(this, Notifications.Message.CatalogOperationProgressChanged, null, (o, args) =>
            {
                var operation = o as CatalogOperationFetchItemBase;
                if (operation == null) return;

                if (RelatedItemRefs.Contains(operation.CatalogItemId)) // only if we're bound to this item (or a related)
                {
                    // Passes the operation and its item so status and progress come from the
                    // operation rather than a fresh lookup.
                    UpdateItemDisplay(operation.CatalogItemId, operation.Item, operation);
                }
            }, true);
        }

        public void Dismissed()
        {
            // Unsubscribes both notifications that Presented subscribed, so no item updates reach
            // the page while dismissed.
            IsPresented = false;
            Notifications.Unsubscribe(this, Notifications.Message.CatalogItemStatusChanged);
            Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationProgressChanged);
        }

        bool IsPresented = false;
        public async Task LoadContentForPage(CatalogPage page, bool reload = false)
        {
            // Nothing happens for the page already bound unless reload is set, which the crash
            // handler uses to force a fresh render.
            if (BoundPage == page && !reload) return;

            // Must be set before Render because the templates read BoundPage while generating.
            BoundPage = page;
            var render = await Render();
            string themeFolder = null;
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    {
                        themeFolder = ThemeManager.GetTheme(BoundPage.Theme).CurrentThemeFolder;
                        break;
                    }
                case "Android":
                    {
                        // Android gets a file URL with a trailing slash; every other platform
                        // receives the plain folder path.
                        themeFolder = "file://" + ThemeManager.GetTheme(BoundPage.Theme).CurrentThemeFolder + "/";
                        break;
                    }
                case "macOS":
                    {
                        themeFolder = ThemeManager.GetTheme(BoundPage.Theme).CurrentThemeFolder;
                        break;
                    }
                case "UWP":
                    {
                        themeFolder = ThemeManager.GetTheme(BoundPage.Theme).CurrentThemeFolder;
                        break;
                    }
                default:
                    {
                        themeFolder = ThemeManager.GetTheme(BoundPage.Theme).CurrentThemeFolder;
                        break;
                    }
            }

            // The theme folder is passed as the base for the loaded HTML.
            LoadContent(render, themeFolder);
        }

        

        public override void OnNativeWebViewCrashed(string lastUrl)
        {
            // On Android the whole shelf page is refreshed instead of reloading this view.
            if (Device.RuntimePlatform == "Android")
            {
                ShelfPage?.RefreshPage(true);
                return;
            }

            // Elsewhere the content is reloaded at once if visible; otherwise the shelf page is
            // asked to refresh when it next appears.
            if (BoundPage != null && IsPresented)
                LoadContentForPage(BoundPage, true);
            else
                ShelfPage.SetRefreshOnAppearing();
        }

        #region display of items
        void UpdateItemsDisplay()
        {
            // Does nothing until a page is bound.
            if (BoundPage == null) return;

            if (ItemRefs == null) return;

            foreach (string itemid in ItemRefs)
            {
                UpdateItemDisplay(itemid);
            }
        }


        /// <summary>
        /// Two phases: without an operation it resolves the item (following OriginalId), then sends
        /// status name, default action label and cover image to the script; then, if the status is
        /// an in-progress one, it sends the progress value. When an operation is given the first
        /// phase is skipped and status is derived from the operation.
        /// </summary>
        void UpdateItemDisplay(string itemid, CatalogItem cachedItem = null, CatalogOperation cachedOperation = null)
        {
            if (BoundPage == null) return;

            CatalogItem.Status? itemStatus = null;

            if (cachedOperation == null)
            {
                var item = cachedItem ?? CatalogManager.GetItem(itemid);
                if (item == null) return;
                // Items with an OriginalId are shown under the original's id and status. Example:
                // item "p" with OriginalId "o" results in ValroVan.updateItemDisplay being called
                // with "o".
                if (!string.IsNullOrEmpty(item.OriginalId))
                {
                    itemid = item.OriginalId;
                    item = cachedItem = CatalogManager.GetItem(item.OriginalId);
                    if (item == null) return;
                }

                itemStatus = CatalogManager.GetItemStatus(itemid, cachedItem);
                // The status is sent to the script as the enum member's name.
                string statusValue = Enum.GetName(typeof(CatalogItem.Status), itemStatus);
                CallJsFunction("ValroVan.updateItemDisplay", itemid, statusValue, ShelfPage.GetItemDefaultActionLabelForPageViewer(itemStatus.Value, itemid, cachedItem), item.CoverImage);
            }

            // Only reached with itemStatus still null when an operation was supplied.
            if(itemStatus == null) itemStatus = CatalogManager.GetItemStatus(itemid, cachedItem, cachedOperation);

            // Progress is sent only for the two in-progress statuses.
            if (itemStatus == CatalogItem.Status.OperationInProgressStoppable || itemStatus == CatalogItem.Status.OperationInProgressUnstoppable)
            {
                var operation = cachedOperation ?? CatalogManager.GetCatalogItemCurrentOperation(itemid);
                if (operation == null) return;
                // Progress is likewise reported under the original's id when the operation's item
                // has one.
                if (!string.IsNullOrEmpty(operation.Item.OriginalId)) itemid = operation.Item.OriginalId;
                CallJsFunction("ValroVan.updateItemProgressValue", itemid, operation.Progress);
            }
        }

        /// <summary>
        /// Calls a function of the page script with the arguments written as JSON values.
        /// </summary>
        void CallJsFunction(string function, params object[] args)
        {
            // Each argument is JSON-serialized, so strings arrive quoted and escaped. Example:
            // CallJsFunction("f", "a", 5) executes f("a",5);
            ExecuteJavaScript(function + "(" + string.Join(",", args.Select(arg => Newtonsoft.Json.JsonConvert.SerializeObject(arg))) + ");");
        }
        #endregion


        #region web view -> app messages
        public void OnReceivedJsonRpcCall(string rawCall)
        {
            // Handling is moved to the main thread because events and UI calls below touch the UI.
            Device.BeginInvokeOnMainThread(() => {

                // Parse the message from page javascript
                JsonRpcCall call = null;
                try
                {
                    // Unparsable or empty messages are dropped silently.
                    call = jsonSerializer.Deserialize<JsonRpcCall>(rawCall);
                    if (call == null) return;
                }
                catch (Exception) { return; }

                // Filter by tap time
                //this might happen because of scripted clicks, which are used to handle different link behaviours by the js client
                if(!call.method.Equals("WindowLoad") && !call.method.Equals("Scrolled") && !call.method.Equals("SetHeaderVisibility") && !call.method.Equals("GetProductCover"))
                {
                    // Calls arriving sooner than this after the previous counted call are dropped;
                    // the gap grows to 850 ms when the previous call was OpenItemMenu.
                    var minTimeBetweenTaps = 250; //ms
                    var isDuplicateTap = false;

                    //OpenItemMenu might be slower to appear
                    if(lastTapMethod == "OpenItemMenu")
                    {
                        minTimeBetweenTaps = 850;
                    }

                    if((App.ElapsedMilliseconds - lastTapTime) < minTimeBetweenTaps)
                    {
                        isDuplicateTap = true;
                    }

                    // Time and method are recorded even for dropped calls, so a rapid burst keeps
                    // being dropped until a full gap passes. Example: calls at 1000, 1200 and 1400
                    // ms leave only the first.
                    lastTapTime = App.ElapsedMilliseconds;
                    lastTapMethod = call.method;

                    if(isDuplicateTap) return;
                }

                // Process the message
                switch (call.method)
                {
                    case "OpenItemMenu":
                        {
                            // Calls whose parameter count does not match are ignored here and in
                            // the cases below.
                            if (OnOpenItemActionsMenu != null && call.parameters.Count == 1)
                            {
                                OnOpenItemActionsMenu(this, call.parameters[0]);
                            }
                            break;
                        }
                    case "OpenExternalUrl":
                        {
                            if (call.parameters.Count != 2) return;
                            string url = call.parameters[0];

                            // A second parameter of "true" in any case opens the external browser;
                            // any other value opens the in-app modal browser.
                            if (call.parameters[1].ToLowerInvariant() == "true")
                            {
                                UIManager.Current.LaunchBrowser(url);
                            }
                            else
                            {
                                UIManager.Current.PushModalWebBrowser(url);
                            }
                            break;
                        }
                    case "RedeemCouponCode":
                        {
                            if (OnRedeemCouponCode != null)
                            {
                                OnRedeemCouponCode(this, null);
                            }
                            break;
                        }
                    case "startSubscription":
                        {
                            if (call.parameters.Count != 1) return;
                            string productId = call.parameters[0];

                            if (OnStartSubscription != null)
                            {
                                OnStartSubscription(this, productId);
                            }
                            break;
                        }
                    case "DisplayAboutScreen":
                        {
                            if (OnDisplayAboutScreen != null)
                            {
                                OnDisplayAboutScreen(this, null);
                            }
                            break;
                        }
                    case "CheckForLibraryUpdates":
                        {
                            UIManager.Current.CheckForLibraryUpdates();
                            break;
                        }
                    case "UpdateAllLibrary":
                        {
                            UIManager.Current.UpdateAllLibrary();
                            break;
                        }
                    case "SetHeaderVisibility":
                        {
                            if (call.parameters.Count != 1) return;
                            // Unlike the other flags this comparison is case-sensitive, so only
                            // lowercase "true" shows the header.
                            bool showHeader = call.parameters[0].Equals("true");
                            if (OnSetHeaderVisibility != null)
                            {
                                OnSetHeaderVisibility(this, showHeader);
                            }
                            break;
                        }
                    case "Scrolled":
                        {
                            if (call.parameters.Count != 1) return;
                            int pos = 0;
                            // Non-numeric positions are ignored and LastScroll keeps its value.
                            if (!int.TryParse(call.parameters[0], out pos)) return;
                            LastScroll = pos;
                            break;
                        }
                    case "WindowLoad":
                        {
                            // Once the page reports it has loaded, the state of every bound item
                            // is sent to it before OnWindowLoad is raised.
                            foreach (string itemid in ItemRefs)
                            {
                                UpdateItemDisplay(itemid);
                            }

                            if (OnWindowLoad != null)
                            {
                                OnWindowLoad(this, null);
                            }
                            break;
                        }
                    case "PageLinkClicked":
                        {
                            // Only the page id is required.
                            if (OnPageLinkClicked != null && call.parameters.Count >= 1)
                            {
                                string pageId = call.parameters[0];
                                // The second parameter is optional. If it is missing, the
                                // current page is not replaced and the push is animated.
                                bool replaceCurrentPage = call.parameters.Count >= 2 ? call.parameters[1].ToLowerInvariant().Equals("true") : false;

                                OnPageLinkClicked(this, (pageId, replaceCurrentPage));
                            }
                            break;
                        }
                    case "DetailLinkClicked":
                        {
                            if (OnDetailLinkClicked != null && call.parameters.Count == 1)
                            {
                                OnDetailLinkClicked(this, call.parameters[0]);
                            }
                            break;
                        }
                    case "ActionLinkClicked":
                        {
                            if (OnActionLinkClicked != null && call.parameters.Count == 1)
                            {
                                OnActionLinkClicked(this, call.parameters[0]);
                            }
                            break;
                        }
                    case "GetProductCover":
                        {
                            // Needs a callback name and exactly one item id; the reply is routed
                            // back by the call's id.
                            if (string.IsNullOrWhiteSpace(call.callbackFn)) break;

                            if (call.parameters.Count != 1) break;

                            int callbackRef = call.id;

                            var item = CatalogManager.GetItem(call.parameters[0]);
                            if (item != null)
                            {
                                // Backslashes are doubled before quotes are escaped so the added
                                // backslashes are not doubled again; the result fits inside a
                                // single-quoted script string. Example: a'b becomes a\'b.
                                string coverImage = (item?.CoverImage ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                                ExecuteJavaScript(string.Format("ValroVan.invokeAppCallback({0}, '{1}', null);", callbackRef, coverImage));
                            }
                            else
                            {
                                // An unknown id answers the callback with an error message instead
                                // of a cover.
                                ExecuteJavaScript(string.Format("ValroVan.invokeAppCallback({0}, null, 'product not found');", callbackRef));
                            }
                            break;
                        }

                    default:
                        {
                            // Unknown methods are ignored.
                            return;
                        }
                }
            });
        }
        # endregion

        #region template helpers
        /// <summary>
        /// Generates the full document from the base template on a worker thread; that template
        /// calls back into RenderHead and RenderSections while running.
        /// </summary>
        protected async Task<string> Render()
        {
            string htmlData = null;
            await Task.Run(() =>
            {
                var page = new ShelfPageContentViewRazorBase() { Model = this };
                htmlData = page.GenerateString();
            });
            return htmlData;
        }

        public string RenderHead()
        {
            var page = new ShelfPageContentViewRazorHead() { Model = this };
            return page.GenerateString();
        }

        public string RenderSections()
        {
            string render = "";
            // Null sections and sections that render empty are skipped; the rest are joined with
            // newlines.
            foreach (var section in BoundPage.Sections)
            {
                if (section == null) continue;

                var sectionRendering = RenderSection(section);
                if (!string.IsNullOrEmpty(sectionRendering))
                {
                    render += sectionRendering + "\n";
                }
            }
            return render;
        }

        public string RenderSection(CatalogPageSection section)
        {
            // Set only while this section's template generates and cleared afterwards, so section
            // templates read the current section here; renders must not overlap.
            CurrentRenderingSection = section;
            string render = null;
            if(section == null)
            {
                render = null;
            }
            else if(section is CatalogPageSectionPagesContainer)
            {
                var page = new ShelfPageContentViewRazorSectionPagesContainer() { Model = this };
                render = page.GenerateString();
            }
            else if (section is CatalogPageSectionItemsContainer)
            {
                // Items containers pick the scrollable template when their CSS classes include
                // "scrollable".
                if (((CatalogPageSectionItemsContainer)section).CssClassesArray.Contains("scrollable"))
                {
                    var page = new ShelfPageContentViewRazorSectionItemsScrollableContainer() { Model = this };
                    render = page.GenerateString();
                }
                else
                {
                    var page = new ShelfPageContentViewRazorSectionItemsContainer() { Model = this };
                    render = page.GenerateString();
                }
            }
            else if(section is CatalogPageSectionCenteredImage)
            {
                var page = new ShelfPageContentViewRazorSectionCenteredImage() { Model = this };
                render = page.GenerateString();
            }
            else if (section is CatalogPageSectionHtmlCodeContainer)
            {
                var page = new ShelfPageContentViewRazorSectionHtmlCodeContainer() { Model = this };
                render = page.GenerateString();
            }
            else if (section is CatalogPageSectionCardsContainer)
            {
                var page = new ShelfPageContentViewRazorSectionCardsContainer() { Model = this };
                render = page.GenerateString();
            }
            else
            {
                // Unknown section types produce an HTML comment instead of markup.
                render = "<!-- unknown section type -->";
            }

            CurrentRenderingSection = null;
            return render;
        }

        public CatalogPageSection CurrentRenderingSection
        {
            get
            {
                return _currentRenderingSection;
            }
            private set
            {
                if (object.Equals(CurrentRenderingSection, value)) return;
                _currentRenderingSection = value;
                OnPropertyChanged(nameof(CurrentRenderingSection));
            }
        }

        CatalogPageSection _currentRenderingSection = null;

        #endregion

        #region scroll
        /// <summary>
        /// Updated only by Scrolled messages from the page script.
        /// </summary>
        int _lastScroll = 0; //scroll position in Y in ContentView
        public int LastScroll
        {
            get
            {
                return _lastScroll;
            }
            private set
            {
                if (_lastScroll == value) return;
                _lastScroll = value;
                OnPropertyChanged(nameof(LastScroll));
            }
        }
        #endregion
    }
}
