/*
 * Builds and refreshes the display state for one catalog item's detail view. This covers
 * theme-derived colors, fonts and layout values, the cover image, and a description cut to 200
 * characters with a trailing "more" link. It also covers a labeled list of item fields and the
 * state of the action, sample, subscribe and remove buttons. The two-argument constructor wires
 * commands that forward to the owning ShelfPage through a weak reference, reads the theme, then
 * calls LoadItem for static content and OnItemUpdated for status-dependent content. OnItemUpdated
 * asks CatalogManager for the item's status and, while an operation runs, its progress.
 * OnViewPresented subscribes to catalog, operation, login and removal notifications that call back
 * into OnItemUpdated or raise ClosingRequest, and OnViewDismissed removes those same five
 * subscriptions, so the two are meant to be called in pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using PropertyChanged;
using Debug = System.Diagnostics.Debug;

namespace ValroVan
{
    /// <summary>
    /// ItemDetailViewModel is the data source to ShelfItemDetailView
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class ShelfItemDetailViewModel
    {
        /// <summary>
        /// Backing field for Item; set once by the two-argument constructor and null when the
        /// parameterless constructor is used.
        /// </summary>
        CatalogItem _item;
        /// <summary>
        /// Held weakly so this view model does not keep the page alive; it stays null after the
        /// parameterless constructor, in which case ParentPage is null and Theme falls back to the
        /// default theme.
        /// </summary>
        WeakReference<ShelfPage> _parentPage;

        #region Events

        /// <summary>
        /// The ClosingRequest event is raised when a close request for the page is received
        /// </summary>
        public event EventHandler ClosingRequest;

        #endregion

        #region Properties

        /// <summary>
        /// Represented publication
        /// </summary>
        public CatalogItem Item
        {
            // Only the private setter writes the item, so the displayed item cannot be swapped
            // from outside after construction.
            get { return _item; }
            private set
            {
                // Equals(object, object) treats two nulls as equal and otherwise uses the item's
                // own Equals, so assigning the same item again changes nothing.
                if (Equals(_item, value))
                    return;
                _item = value;
            }
        }

        /// <summary>
        /// ShelfPage the representing view is currently displayed on
        /// </summary>
        protected ShelfPage ParentPage => _parentPage == null ? null : (_parentPage.TryGetTarget(out var page) ? page : null);

        /// <summary>
        /// Library theme
        /// </summary>
        ThemeManager Theme => ParentPage?.Theme ?? ThemeManager.DefaultTheme;

        /// <summary>
        /// ShelfItemDetailView background color
        /// </summary>
        public Color PrimaryBackgroundColor
        {
            // Every bindable property below uses the same pattern: the setter returns early when
            // the value is unchanged, and the class-level PropertyChanged attribute weaves change
            // notification into the setters so bound views pick up new values.
            get => primaryBackgroundColor;
            set
            {
                // Color is a struct compared by value, so setting an identical color is a no-op.
                if (primaryBackgroundColor == value)
                    return;
                primaryBackgroundColor = value;
            }
        }

        /// <summary>
        /// ShelfItemDetailView background color
        /// </summary>
        public Color SecondaryBackgroundColor
        {
            get => secondaryBackgroundColor;
            set
            {
                if (secondaryBackgroundColor == value)
                    return;
                secondaryBackgroundColor = value;
            }
        }

        /// <summary>
        /// View container padding
        /// </summary>
        public Thickness LayoutPadding
        {
            get => layoutPadding;
            set
            {
                if (layoutPadding == value)
                    return;
                layoutPadding = value;
            }
        }

        /// <summary>
        /// View layout horizontla padding
        /// </summary>
        public int LayoutPaddingH
        {
            get => layoutPaddingH;
            set
            {
                if (layoutPaddingH == value)
                    return;
                layoutPaddingH = value;
            }
        }

        /// <summary>
        /// View layout vertical padding
        /// </summary>
        public int LayoutPaddingV
        {
            get => layoutPaddingV;
            set
            {
                if (layoutPaddingV == value)
                    return;
                layoutPaddingV = value;
            }
        }

        /// <summary>
        /// View layout spacing
        /// </summary>
        public double LayoutSpacing
        {
            get => layoutSpacing;
            set
            {
                if (layoutSpacing == value)
                    return;
                layoutSpacing = value;
            }
        }

        /// <summary>
        /// Cover image
        /// </summary>
        public ImageSource CoverImage
        {
            // Holds whatever ImageSource LoadItem built: a locally read image for file paths or a
            // URI source for web addresses.
            get => _itemCover;
            set
            {
                if (Equals(_itemCover, value))
                    return;
                _itemCover = value;
            }
        }

        /// <summary>
        /// Cover image maximum size
        /// </summary>
        public double CoverHeight
        {
            // On tablets the constructor caps this at a third of the screen height in
            // device-independent units; elsewhere it is the theme value unchanged.
            get => coverImageHeight;
            set
            {
                if (coverImageHeight == value)
                    return;
                coverImageHeight = value;
            }
        } 

        /// <summary>
        /// Control accent color
        /// </summary>
        public Color AccentColor
        {
            get => accentColor;
            set
            {
                if (accentColor == value)
                    return;
                accentColor = value;
            }
        }

        /// <summary>
        /// Maximum width of the controls on the details page
        /// </summary>
        public double ControlsWidth
        {
            get => controlsWidth;
            set
            {
                if (controlsWidth == value)
                    return;
                controlsWidth = value;
            }
        }

        /// <summary>
        /// Title text color
        /// </summary>
        public Color TitleTextColor
        {
            get => titleTextColor;
            set
            {
                if (titleTextColor == value)
                    return;
                titleTextColor = value;
            }
        }

        /// <summary>
        /// Title text font family
        /// </summary>
        public string TitleFontFamily
        {
            get => titleFontFamily;
            set
            {
                // Ordinal comparison, so only an exact character-for-character match skips the
                // assignment; null equals null.
                if (string.Equals(titleFontFamily, value, StringComparison.Ordinal))
                    return;
                titleFontFamily = value;
            }
        }

        /// <summary>
        /// Title text font size
        /// </summary>
        public double TitleFontSize
        {
            get => titleFontSize;
            set
            {
                if (titleFontSize == value)
                    return;
                titleFontSize = value;
            }
        }

        /// <summary>
        /// Title text font attribute
        /// </summary>
        public FontAttributes TitleFontAttributes
        {
            get => titleFontAttributes;
            set
            {
                if (titleFontAttributes == value)
                    return;
                titleFontAttributes = value;
            }
        }

        /// <summary>
        /// Field text color
        /// </summary>
        public Color FieldTextColor
        {
            get => fieldTextColor;
            set
            {
                if (fieldTextColor == value)
                    return;
                fieldTextColor = value;
            }
        }

        /// <summary>
        /// Field text font family
        /// </summary>
        public string FieldFontFamily
        {
            get => fieldFontFamily;
            set
            {
                if (string.Equals(fieldFontFamily, value, StringComparison.Ordinal))
                    return;
                fieldFontFamily = value;
            }
        }

        /// <summary>
        /// Field text font size
        /// </summary>
        public double FieldFontSize
        {
            get => fieldFontSize;
            set
            {
                if (fieldFontSize == value)
                    return;
                fieldFontSize = value;
            }
        }

        /// <summary>
        /// Field text font attribute
        /// </summary>
        public FontAttributes FieldFontAttributes
        {
            get => fieldFontAttributes;
            set
            {
                if (fieldFontAttributes == value)
                    return;
                fieldFontAttributes = value;
            }
        }

        /// <summary>
        /// Field text line height
        /// </summary>
        public double FieldLineHeight
        {
            get => fieldLineHeight;
            set
            {
                // Holds either a positive theme line height or -1, as chosen in the constructor.
                if (fieldLineHeight == value)
                    return;
                fieldLineHeight = value;
            }
        }

        /// <summary>
        /// Action button enabled state
        /// </summary>
        public bool ActionButtonEnabled
        {
            // False only while the item's status is OperationInProgressUnstoppable; a stoppable
            // operation keeps the button enabled so it can show Stop.
            get => actionButtonEnabled;
            set
            {
                if (actionButtonEnabled == value)
                    return;
                actionButtonEnabled = value;
            }
        }

        /// <summary>
        /// Action button label
        /// </summary>
        public string ActionButtonText
        {
            get => actionButtonText;
            set
            {
                if (string.Equals(actionButtonText, value, StringComparison.Ordinal))
                    return;
                actionButtonText = value;
            }
        }

        /// <summary>
        /// Action button text color
        /// </summary>
        public Color ActionButtonTextColor
        {
            get => actionButtonTextColor;
            set
            {
                if (actionButtonTextColor == value)
                    return;
                actionButtonTextColor = value;
            }
        }

        /// <summary>
        /// Action button background color
        /// </summary>
        public Color ActionButtonBackgroundColor
        {
            get => actionButtonBackgroundColor;
            set
            {
                if (actionButtonBackgroundColor == value)
                    return;
                actionButtonBackgroundColor = value;
            }
        }

        /// <summary>
        /// Operation progress label visibility
        /// </summary>
        public bool OperationProgressLabelIsVisible
        {
            get => operationProgressLabelIsVisible;
            set
            {
                if (operationProgressLabelIsVisible == value)
                    return;
                operationProgressLabelIsVisible = value;
            }
        }

        /// <summary>
        /// Operation progress bar visibility
        /// </summary>
        public bool OperationProgressBarIsVisible
        {
            get => operationProgressBarIsVisible;
            set
            {
                if (operationProgressBarIsVisible == value)
                    return;
                operationProgressBarIsVisible = value;
            }
        }

        /// <summary>
        /// Operation progress label
        /// </summary>
        public string OperationProgressText
        {
            // Updated only while an operation is in progress; afterwards it keeps its last text,
            // and its visibility is controlled separately by OperationProgressLabelIsVisible.
            get => operationProgressText;
            set
            {
                if (string.Equals(operationProgressText, value, StringComparison.Ordinal))
                    return;
                operationProgressText = value;
            }
        }

        /// <summary>
        /// Operation progress bar percentage
        /// </summary>
        public double OperationProgressBarValue
        {
            // Copied as-is from the operation's Progress value; no scaling is applied here.
            get => operationProgressBarValue;
            set
            {
                if (operationProgressBarValue == value)
                    return;
                operationProgressBarValue = value;
            }
        }

        /// <summary>
        /// Remove item button visibility
        /// </summary>
        public bool RemoveButtonIsVisible
        {
            get => removeButtonIsVisible;
            set
            {
                if (removeButtonIsVisible == value)
                    return;
                removeButtonIsVisible = value;
            }
        }

        /// <summary>
        /// Proof button visibility
        /// </summary>
        public bool ProofButtonIsVisible
        {
            get => proofButtonIsVisible;
            set
            {
                if (proofButtonIsVisible == value)
                    return;
                proofButtonIsVisible = value;
            }
        }

        /// <summary>
        /// Proof button label
        /// </summary>
        public string ProofButtonText
        {
            get => proofButtonText;
            set
            {
                if (string.Equals(proofButtonText, value, StringComparison.Ordinal))
                    return;
                proofButtonText = value;
            }
        }

        /// <summary>
        /// Custom item subtyte
        /// </summary>
        public string ItemSubtitle
        {
            // Filled only from the "meta-series" custom metadata value; otherwise it keeps its
            // previous value, null on a fresh instance.
            get => itemSubtitle;
            set
            {
                if (string.Equals(itemSubtitle, value, StringComparison.Ordinal))
                    return;
                itemSubtitle = value;
            }
        }

        /// <summary>
        /// Item description label.
        /// </summary>
        public bool DisplayFullDescriptionWithLinks
        {
            // At most one of this flag and DisplayExpandableDescription is true; both are false
            // when the description is null or empty.
            get => displayFullDescriptionWithLinks;
            set
            {
                if (displayFullDescriptionWithLinks == value)
                    return;
                displayFullDescriptionWithLinks = value;
            }
        }

        /// <summary>
        /// Item description label.
        /// </summary>
        public bool DisplayExpandableDescription
        {
            get => displayExpandableDescription;
            set
            {
                if (displayExpandableDescription == value)
                    return;
                displayExpandableDescription = value;
            }
        }

        /// <summary>
        /// Item description (truncated or full)
        /// </summary>
        public FormattedString ItemDescription
        {
            // Starts as a truncated or full copy of the description from LoadItem and is replaced
            // with the full text by ExpandItemDescriptionCommand.
            get => itemDescription;
            set
            {
                if (Equals(itemDescription, value))
                    return;
                itemDescription = value;
            }
        }

        /// <summary>
        /// Item additional fields (author, publisher etc.)
        /// </summary>
        public Dictionary<string, string> ItemAboutFields
        {
            // Label-to-value pairs built by LoadItem; a new dictionary is assigned each time, so
            // bindings see a new reference rather than in-place edits.
            get => itemAboutFields;
            set
            {
                if (Equals(ItemAboutFields, value))
                    return;
                itemAboutFields = value;
            }
        }

        /// <summary>
        /// Item default action (getsample in case of locked, read publication etc)
        /// </summary>
        public Command ItemDefaultActionCommand
        {
            // Bound to the main action button; what the action does depends on the page's
            // PerformItemDefaultAction, which receives the current item.
            get => itemDefaultActionCommand;
            set
            {
                if (Equals(itemDefaultActionCommand, value))
                    return;
                itemDefaultActionCommand = value;
            }
        }

        /// <summary>
        /// Start subscription command
        /// </summary>
        public Command StartSubscriptionCommand
        {
            get => startSubscriptionCommand;
            set
            {
                if (Equals(startSubscriptionCommand, value))
                    return;
                startSubscriptionCommand = value;
            }
        }

        /// <summary>
        /// Proof default action (get or read proof)
        /// </summary>
        public Command ProofDefaultActionCommand
        {
            get => proofDefaultActionCommand;
            set
            {
                if (Equals(proofDefaultActionCommand, value))
                    return;
                proofDefaultActionCommand = value;
            }
        }

        /// <summary>
        /// Remove item command
        /// </summary>
        public Command RemoveItemCommand
        {
            get => removeItemCommand;
            set
            {
                if (Equals(removeItemCommand, value))
                    return;
                removeItemCommand = value;
            }
        }

        /// <summary>
        /// Close view command
        /// </summary>
        public Command CloseViewCommand
        {
            // Raises ClosingRequest; whoever subscribes to that event decides how the view closes.
            get => closeViewCommand;
            set
            {
                if (Equals(closeViewCommand, value))
                    return;
                closeViewCommand = value;
            }
        }
        /// <summary>
        /// Expand description command
        /// </summary>
        public Command ExpandItemDescriptionCommand
        {
            // Turns the truncated description into the full text; it has no reverse step back to
            // the truncated form.
            get => expandItemDescriptionCommand;
            set
            {
                if (Equals(expandItemDescriptionCommand, value))
                    return;
                expandItemDescriptionCommand = value;
            }
        }

        /// <summary>
        /// Subscribe button visibility
        /// </summary>
        public bool SubscribeButtonIsVisible
        {
            get => subscribeButtonIsVisible;
            set
            {
                if (subscribeButtonIsVisible == value)
                    return;
                subscribeButtonIsVisible = value;
            }
        }

        /// <summary>
        /// Backing fields for the properties above; they keep their type defaults until the
        /// two-argument constructor, LoadItem and OnItemUpdated fill them, and the parameterless
        /// constructor fills none of them.
        /// </summary>
        Color primaryBackgroundColor;

        Color secondaryBackgroundColor;

        Thickness layoutPadding;
        int layoutPaddingH;
        int layoutPaddingV;
        double layoutSpacing;
        ImageSource _itemCover;
        double coverImageHeight;
        Color accentColor;

        double controlsWidth;

        Color titleTextColor;
        string titleFontFamily;
        double titleFontSize;
        FontAttributes titleFontAttributes;
        Color fieldTextColor;
        string fieldFontFamily;
        double fieldFontSize;
        FontAttributes fieldFontAttributes;
        double fieldLineHeight;

        bool actionButtonEnabled;
        string actionButtonText;
        Color actionButtonTextColor;
        Color actionButtonBackgroundColor;
        bool operationProgressLabelIsVisible;
        bool operationProgressBarIsVisible;
        string operationProgressText;
        double operationProgressBarValue;
        /// <summary>
        /// Derived in LoadItem from the description length and the FullDescriptionWithLinks
        /// configuration switch.
        /// </summary>
        bool displayFullDescriptionWithLinks;
        bool displayExpandableDescription;
        bool subscribeButtonIsVisible;
        bool removeButtonIsVisible;
        bool proofButtonIsVisible;
        string proofButtonText;
        string itemSubtitle;
        FormattedString itemDescription;
        /// <summary>
        /// Replaced as a whole by LoadItem rather than edited, see ItemAboutFields.
        /// </summary>
        Dictionary<string, string> itemAboutFields;
        Command itemDefaultActionCommand;
        Command startSubscriptionCommand;
        Command proofDefaultActionCommand;
        Command removeItemCommand;
        Command closeViewCommand;
        Command expandItemDescriptionCommand;

        #endregion

        /// <summary>
        /// ShelfItemDetailViewModel constructor
        /// </summary>
        public ShelfItemDetailViewModel()
        {
        }

        /// <summary>
        /// ShelfItemDetailViewModel constructor
        /// </summary>
        /// <param name="parentPage">ShelfPage the is view displayed on</param>
        public ShelfItemDetailViewModel(CatalogItem item, ShelfPage parentPage)
        {
            // Assigned through the private setter before the commands are built; the command
            // lambdas read Item when they run, not when they are created.
            Item = item;
            // Wrapping the page here is what lets ParentPage return null later if the page has
            // been collected.
            _parentPage = new WeakReference<ShelfPage>(parentPage);

            #region Setup commands

            // Each page-forwarding command uses ?. so that, once the page is gone, executing it
            // silently does nothing instead of throwing.
            ItemDefaultActionCommand = new Command(() => 
            {
                ParentPage?.PerformItemDefaultAction(Item);
            });
            StartSubscriptionCommand = new Command(() => 
            {
                ParentPage?.ManageSubscription();
            });
            ProofDefaultActionCommand = new Command(() =>
            {
                ParentPage?.PerformProofDefaultAction(Item);
            });
            RemoveItemCommand = new Command(() =>
            {
                ParentPage?.RemoveItemFromLibrary(Item);
            });
            // Closing is signalled by event rather than through the page, so it works even without
            // a live ParentPage.
            CloseViewCommand = new Command(() => 
            {
                ClosingRequest?.Invoke(this, EventArgs.Empty);
            });

            // Replaces the truncated two-span description with a single span of the whole text in
            // the field style; the "more" link span disappears because a new FormattedString is
            // assigned.
            ExpandItemDescriptionCommand = new Command(() =>
            {
                // Null or empty descriptions leave ItemDescription untouched.
                if (string.IsNullOrEmpty(Item.Description))
                    return;

                var formattedText = new FormattedString();
                // Uses the Field* values read from the theme in the constructor, so the expanded
                // text matches the style of the truncated first span.
                formattedText.Spans.Add(new Span() {
                    Text = Item.Description,
                    ForegroundColor = FieldTextColor,
                    FontFamily = FieldFontFamily,
                    FontSize = FieldFontSize,
                    FontAttributes = FieldFontAttributes,
                    LineHeight = FieldLineHeight
                });
                ItemDescription = formattedText;
            });

            #endregion
            
            #region Set current theme and configuration

            // Every style value comes from Theme, meaning the live page's theme or
            // ThemeManager.DefaultTheme. For the tablet cover cap below, a display 2048 pixels
            // high at density 2 is 1024 units, a third of which is about 341, so a theme cover
            // height of 400 becomes about 341 while a theme height of 300 stays 300.
            PrimaryBackgroundColor = Theme.GetColor("detail.background.primary.color");
            SecondaryBackgroundColor = Theme.GetColor("detail.background.secondary.color");

            // Limit cover height to a third of the screen height on tablets
            if (Device.Idiom == TargetIdiom.Tablet)
                CoverHeight = Math.Min(Theme.GetInteger("detail.layout.cover.height"), DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density / 3);
            else
                CoverHeight = Theme.GetInteger("detail.layout.cover.height");
            // ControlsWidth reuses the action button width key, so all detail controls share that
            // width.
            ControlsWidth = Theme.GetInteger("detail.actionbutton.size.w");
            AccentColor = Theme.GetColor("text.link.color");
            TitleFontFamily = Theme.GetString("detail.title.font.family");
            TitleFontSize = Theme.GetFloat("detail.title.font.size");
            TitleFontAttributes = Theme.GetFontAttributes("detail.title.font.attributes");
            TitleTextColor = Theme.GetColor("detail.title.text.color");
            FieldTextColor = Theme.GetColor("detail.section.field.text.color");
            FieldFontFamily = Theme.GetString("detail.section.field.font.family");
            FieldFontSize = Theme.GetFloat("detail.section.field.font.size");
            FieldFontAttributes = Theme.GetFontAttributes("detail.section.field.font.attributes");
            // A non-positive theme line height becomes -1, which is the Xamarin.Forms default for
            // Span.LineHeight, so the platform line spacing is used. A theme value of 1.4 is kept
            // as 1.4, while 0 becomes -1.
            FieldLineHeight = Theme.GetFloat("detail.section.field.text.lineHeight") > 0 ? Theme.GetFloat("detail.section.field.text.lineHeight") : -1;
            LayoutPaddingH = Theme.GetInteger("detail.layout.padding.h");
            LayoutPaddingV = Theme.GetInteger("detail.layout.padding.v");
            // The two-argument Thickness constructor sets horizontal then vertical padding, so
            // this is the same pair of theme values as LayoutPaddingH and LayoutPaddingV, combined
            // into one value.
            LayoutPadding = new Thickness(Theme.GetInteger("detail.layout.padding.h"), Theme.GetInteger("detail.layout.padding.v"));
            LayoutSpacing = Theme.GetInteger("detail.layout.spacing");

            #endregion
                                
            // LoadItem runs after the theme block because the description spans it builds read
            // FieldTextColor, FieldFontFamily, FieldFontSize, FieldFontAttributes and
            // FieldLineHeight.
            LoadItem();

            // Passes the item as the cached item and no operation, which takes the full-refresh
            // branch of OnItemUpdated and sets every button state once before the view is
            // presented.
            OnItemUpdated(Item.Id, Item, null);
        }

        /// <summary>
        /// Fills-in all fields for the item to display
        /// </summary>
        void LoadItem()
        {
            // With no item, every item-derived property keeps its current value.
            if (Item == null)
                return;

            // All reads below go through this local; it is the same object as Item.
            var displayItem = Item;

            // Set title image

            if (displayItem.CoverImage.StartsWith("file://"))
            {
                CoverImage = FileManager.ReadLocalImage(StringUtils.DecodeUrlComponents(displayItem.CoverImage.Replace("file://", "")));
            }
            else if (Device.RuntimePlatform == Device.UWP && !displayItem.CoverImage.StartsWith("http://") && !displayItem.CoverImage.StartsWith("https://"))
            {
                // for local files in UWP, make the path absolute
                string path = Path.GetFullPath(Path.Combine(ThemeManager.DefaultTheme.Path, StringUtils.DecodeUrlComponents(displayItem.CoverImage).Replace('/', '\\')));
                // The UWP path is resolved against the default theme's folder, not the current
                // page theme, after URL decoding and turning forward slashes into backslashes.
                CoverImage = FileManager.ReadLocalImage(path);
            }
            else
            {
                // Every other cover string is treated as an absolute URI; new Uri throws
                // UriFormatException for a relative path here, which propagates out of LoadItem
                // and the constructor.
                CoverImage = ImageSource.FromUri(new Uri(displayItem.CoverImage));
            }

            // The ?. operator makes Length null for a missing description, and null > 0 is false,
            // so both flags are false when there is no description.
            DisplayFullDescriptionWithLinks = displayItem.Description?.Length > 0 && App.Config.Shelf.UI.ItemDetail.Fields.FullDescriptionWithLinks;
            DisplayExpandableDescription = displayItem.Description?.Length > 0 && !App.Config.Shelf.UI.ItemDetail.Fields.FullDescriptionWithLinks;

            // The cut is at exactly 200 characters. A 350-character description shows characters 0
            // to 199 followed by " ... " and a link-colored "more", while a description of exactly
            // 200 characters is shown whole by the next branch.
            if (displayItem.Description?.Length > 200)
            {
                var formattedText = new FormattedString();
                // First span: the cut text in the field style.
                formattedText.Spans.Add(new Span() { 
                    Text = $"{displayItem.Description.Substring(0, 200)} ... ",
                    ForegroundColor = FieldTextColor,
                    FontFamily = FieldFontFamily,
                    FontSize = FieldFontSize,
                    FontAttributes = FieldFontAttributes,
                    LineHeight = FieldLineHeight
                });
                // Second span: the localized "more" word in lower case, using the link color and
                // the same font as the text.
                formattedText.Spans.Add(new Span() { 
                    Text = LocalizedStrings.More.ToLower(),
                    ForegroundColor = Theme.GetColor("text.link.color"),
                    FontFamily = FieldFontFamily,
                    FontSize = FieldFontSize,
                    FontAttributes = FieldFontAttributes,
                    LineHeight = FieldLineHeight
                });

                ItemDescription = formattedText;
            }
            else if (!string.IsNullOrEmpty(Item.Description))
            {
                // Descriptions of 1 to 200 characters are shown in full as a single span.
                var formattedText = new FormattedString();
                formattedText.Spans.Add(new Span() {
                    Text = Item.Description,
                    ForegroundColor = FieldTextColor,
                    FontFamily = FieldFontFamily,
                    FontSize = FieldFontSize,
                    FontAttributes = FieldFontAttributes,
                    LineHeight = FieldLineHeight
                });
                ItemDescription = formattedText;
            }

            var itemDetails = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(displayItem.Author))
                itemDetails.Add(LocalizedStrings.Author, displayItem.Author);
            if (!string.IsNullOrEmpty(displayItem.Publisher))
                itemDetails.Add(LocalizedStrings.Publisher, displayItem.Publisher);

            // Custom metadata is listed only when a remote catalog is loaded, because the key
            // definitions that say whether and under what name to show a value come from it.
            if (CatalogManager.RemoteCatalog != null)
            {
                foreach (var metaValue in displayItem.CustomMetadata)
                {
                    // Blank or whitespace-only values are skipped before any key lookup.
                    if (string.IsNullOrWhiteSpace(metaValue.LocalizedValue))
                        continue;

                    // The key list is fetched again for every metadata value and matched by exact
                    // name.
                    var metadataKey = CatalogManager.RemoteCatalog.GetItemMetadataKeys().Where(k => k.Name == metaValue.KeyName).FirstOrDefault();
                    // metadataKey comes from FirstOrDefault. A metadata key name with no matching key
                    // in the remote catalog is skipped.
                    if (metadataKey != null && metadataKey.IncludeInDetails)
                    {
                        // The series value is shown as the subtitle instead of as a row in the
                        // field list; if several series values exist, the last one wins.
                        if (metadataKey.Name == "meta-series")
                        {
                            ItemSubtitle = metaValue.LocalizedValue;
                        }
                        else
                        {
                            // A name already listed (a repeated metadata name, or the Author or
                            // Publisher label) keeps its first value.
                            if (!itemDetails.ContainsKey(metadataKey.LocalizedName))
                                itemDetails.Add(metadataKey.LocalizedName, metaValue.LocalizedValue);
                        }
                    }

                }
            }
            
            if (!string.IsNullOrEmpty(displayItem.Copyright))
                itemDetails.Add("Copyright", displayItem.Copyright);
            // The kind row needs both the configuration switch and a non-empty display name for
            // the payload format.
            if (App.Config.Shelf.UI.ItemDetail.Fields.Kind && !string.IsNullOrEmpty(CatalogItem.PayloadFormats.GetDisplayName(Item.PayloadFormat)))
                itemDetails.Add(LocalizedStrings.Kind, CatalogItem.PayloadFormats.GetDisplayName(Item.PayloadFormat));
            // Formatted with one decimal in the app culture: 12.34 becomes "12.3 MB", or "12,3 MB"
            // in a culture with a decimal comma; zero or negative sizes are left out.
            if (displayItem.FileSizeMB > 0)
                itemDetails.Add(LocalizedStrings.Size, $"{displayItem.FileSizeMB.ToString("0.0", App.CurrentCulture.NumberFormat)} MB");
            // Zero or negative page counts are left out.
            if (displayItem.PagesCount > 0)
                itemDetails.Add(LocalizedStrings.Pages, $"{displayItem.PagesCount}");
            // Date formatting failures are swallowed; any row added before the failure stays, and
            // ItemAboutFields is still assigned afterwards.
            try
            {
                // The publication date is listed only in the Shelf idiom, in the long date pattern
                // of the app culture.
                if (App.CurrentIdiom == App.Idiom.Shelf)
                    itemDetails.Add(LocalizedStrings.Published, $"{displayItem.LastUpdate.ToString(App.CurrentCulture.DateTimeFormat.LongDatePattern, App.CurrentCulture)}");
                // InstallDate is nullable; items that were never installed get no Installed row.
                if (displayItem.InstallDate != null)
                    itemDetails.Add(LocalizedStrings.Installed, $"{displayItem.InstallDate.Value.ToString(App.CurrentCulture.DateTimeFormat.FullDateTimePattern, App.CurrentCulture)}");

            }
            catch (Exception)
            {
            }
            
            // Assigned once at the end so the view receives the complete list in a single change.
            ItemAboutFields = itemDetails;

        }

        /// <summary>
        /// Updates the view with current item status
        /// </summary>
        /// <param name="itemid">Id of updated item</param>
        /// <param name="cachedItem">Already loaded item, if any</param>
        /// <param name="cachedOperation">Operation currently running on the item, if any</param>
        void OnItemUpdated(string itemid, CatalogItem cachedItem = null, CatalogOperation cachedOperation = null)
        {
            // Status is worked out once from the id plus any cached item or operation, and every
            // decision below uses this single value.
            var stat = CatalogManager.GetItemStatus(itemid, cachedItem, cachedOperation);

            // Update item state

            if (cachedOperation == null)
            {
                // With no cached item the item is fetched from CatalogManager; this happens for
                // status-change notifications, which pass only the id.
                var item = cachedItem ?? CatalogManager.GetItem(itemid);
                // Disabled only for the unstoppable state; every other status, including a
                // stoppable operation, leaves the button clickable.
                ActionButtonEnabled = stat != CatalogItem.Status.OperationInProgressUnstoppable;
                // The label and the bar share the same rule: visible only while an operation,
                // stoppable or not, is running.
                OperationProgressLabelIsVisible = stat == CatalogItem.Status.OperationInProgressUnstoppable || stat == CatalogItem.Status.OperationInProgressStoppable;
                OperationProgressBarIsVisible = stat == CatalogItem.Status.OperationInProgressUnstoppable || stat == CatalogItem.Status.OperationInProgressStoppable;

                // Readable items get the theme's success colors; every other status gets the
                // normal button colors.
                if (stat == CatalogItem.Status.Readable)
                {
                    ActionButtonTextColor = Theme.GetColor("detail.actionbutton.success.text.color");
                    ActionButtonBackgroundColor = Theme.GetColor("detail.actionbutton.success.background.color");
                }
                else
                {
                    ActionButtonBackgroundColor = Theme.GetColor("detail.actionbutton.background.color");
                    ActionButtonTextColor = Theme.GetColor("detail.actionbutton.text.color");
                }

                // The Stop label goes with the stoppable status, while the button stays enabled
                // above.
                if (stat == CatalogItem.Status.OperationInProgressStoppable)
                {
                    ActionButtonText = LocalizedStrings.Stop;
                }
                else
                {
                    // The label for all other statuses comes from CatalogManager, given the
                    // status, id and item.
                    ActionButtonText = CatalogManager.GetItemDefaultActionLabel(stat, itemid, item);
                }

                // Shown only when subscriptions are enabled, none is active, and either the item
                // is Locked with subscriptions configured for locked items or Downloadable with
                // subscriptions configured for in-app purchasable items.
                SubscribeButtonIsVisible = SubscriptionsManager.Enabled && !SubscriptionsManager.Current.IsSubscriptionActive() && 
                    ((stat == CatalogItem.Status.Locked && App.Config.Shelf.UI.ItemDetail.LockedItems.Subscription.Enabled) || 
                    (stat == CatalogItem.Status.Downloadable && App.Config.Shelf.UI.ItemDetail.InAppPurchasableItems.Subscription.Enabled));

                // If there's a proof involved, setup the view proof button
                if (!string.IsNullOrEmpty(item.ProofId))
                {
                    // The sample button appears only for items the user cannot read yet; installed
                    // or busy items hide it even when a proof exists.
                    if (stat == CatalogItem.Status.Downloadable || stat == CatalogItem.Status.Locked)
                    {
                        if (cachedItem == null)
                            CatalogManager.GetItem(item.ProofId);

                        // Reads "read sample" once the proof itself is Readable, otherwise "get
                        // sample".
                        if (CatalogManager.GetItemStatus(item.ProofId) == CatalogItem.Status.Readable)
                            ProofButtonText = LocalizedStrings.ReadSample;
                        else
                            ProofButtonText = LocalizedStrings.GetSample;

                        ProofButtonIsVisible = true;
                    }
                    else
                    {
                        ProofButtonIsVisible = false;
                    }
                }
                else
                {
                    ProofButtonIsVisible = false;
                }

                // Reads OperationProgressBarIsVisible set a few lines above, so this must stay
                // after it. The button shows only when a library catalog exists, nothing is in
                // progress, and either the item or its proof is available in the library.
                RemoveButtonIsVisible = CatalogManager.LibraryCatalog != null && 
                    !OperationProgressBarIsVisible && 
                    (CatalogManager.LibraryCatalog.IsItemAvailable(itemid) || (!string.IsNullOrEmpty(item.ProofId) && CatalogManager.LibraryCatalog.IsItemAvailable(item.ProofId)));
            }

            // This runs for both calling modes; with a cached operation from a progress
            // notification, only the progress text and value change, and all button state above is
            // left as it was.
            if (stat == CatalogItem.Status.OperationInProgressStoppable || stat == CatalogItem.Status.OperationInProgressUnstoppable)
            {
                // The progress notification supplies the operation directly; otherwise the current
                // operation for the item is looked up.
                var operation = cachedOperation ?? CatalogManager.GetCatalogItemCurrentOperation(itemid);
                // With no operation found, the last progress text and value stay on screen.
                if (operation == null)
                    return;
                OperationProgressText = operation.ProgressMessage;
                OperationProgressBarValue = operation.Progress;
            }

        }

        #region Listeners

        /// <summary>
        /// Set up notification listeners to update the view automatically
        /// </summary>
        public void OnViewPresented()
        {
            // Refreshes once on presentation so state that changed while the view was hidden is
            // shown, then records the page view for this item id.
            if (Item != null)
            {
                OnItemUpdated(Item.Id, Item, null);
                Analytics.Current.TrackPage("detail", Item.Id);
            }

            // Register updates to the current item

            Notifications.Subscribe(this, Notifications.Message.CatalogItemStatusChanged, null, (o, args) => {
                // Only status changes for the displayed item or its proof trigger a refresh; the
                // notification carries the id as a string.
                if (!(o is string itemid) || string.IsNullOrEmpty(itemid) || (itemid != Item.Id && itemid != Item.ProofId))
                    return; 

                // Refresh errors raised from the notification are swallowed so one failed update
                // does not escape into the notification dispatcher.
                try
                {
                    // No cached item or operation is passed, so the full branch runs with a
                    // freshly fetched item and status.
                    OnItemUpdated(Item.Id);
                }
                catch(Exception)
                {
                }
            }, true);

            Notifications.Subscribe(this, Notifications.Message.CatalogOperationStatusChanged, null, (o, args) => {
            }, true);

            Notifications.Subscribe(this, Notifications.Message.CatalogOperationProgressChanged, null, (o, args) => {
                // Progress for the proof also refreshes this view, since the sample button and
                // remove button depend on it.
                if (!(o is CatalogOperationFetchItemBase catalogOperation) || Item == null || (catalogOperation.CatalogItemId != Item.Id && catalogOperation.CatalogItemId != Item.ProofId))
                    return;

                try
                {
                    // Passing the operation limits OnItemUpdated to the progress text and bar,
                    // leaving button state untouched during frequent progress updates.
                    OnItemUpdated(Item.Id, Item, catalogOperation);
                }
                catch (Exception)
                {
                }

            }, true);

            // A login change can alter locked or subscription state, so a full refresh is done
            // with the cached item.
            Notifications.Subscribe(this, Notifications.Message.LoginStatusChanged, null, (o, args) => {
                if (Item != null)
                {
                    OnItemUpdated(Item.Id, Item);
                }
            }, true);

            // Removing the displayed item closes the view through ClosingRequest, the same event
            // used by CloseViewCommand.
            Notifications.Subscribe(this, Notifications.Message.CatalogItemRemoved, null, async (o, args) => {
                if (!(o is CatalogItem removedItem) || Item == null)
                    return;

                // The displayed item is passed as the cached item when the sample is removed. Its
                // ProofId then drives the proof checks.
                if (removedItem.Id == Item.Id)
                {
                    // Close view
                    ClosingRequest?.Invoke(this, EventArgs.Empty);
                }
                else if (removedItem.Id == Item.ProofId)
                {
                    // Refresh view
                    OnItemUpdated(Item.Id, Item);
                }

            }, true);
        }

        /// <summary>
        /// Remove notification listeners
        /// </summary>
        public void OnViewDismissed()
        {
            // Removes the five subscriptions made in OnViewPresented; without this call the
            // handlers keep running after the view is gone.
            Notifications.Unsubscribe(this, Notifications.Message.CatalogItemStatusChanged);
            Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationStatusChanged);
            Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationProgressChanged);
            Notifications.Unsubscribe(this, Notifications.Message.LoginStatusChanged);
            Notifications.Unsubscribe(this, Notifications.Message.CatalogItemRemoved);
        }

        #endregion

    }
}
