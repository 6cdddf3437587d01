/*
 * Shows one catalog item's details, with its cover, title, description and an about table,
 * together with action, sample and remove buttons and a progress bar for running operations. The
 * constructor builds every control once, laying them out differently on phones and other devices,
 * and then assigns Item. Setting Item calls LoadItem, which fills the fields and then calls
 * UpdateItemDisplay; that method asks CatalogManager for the item's status and sets the buttons
 * and progress controls from it. Presented subscribes to four catalog and login notifications, and
 * each one refreshes the display through UpdateItemDisplay. Dismissed removes those subscriptions,
 * so the two calls are meant to be paired. Button clicks are passed on as events for the owner to
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ValroVan
{
	/// <summary>
	/// View for showing catalog item details and management in the bookshelf section.
	/// </summary>
	public class ShelfDetailView : ContentView, IPresentableDismissableView
	{
		/// <summary>
		/// Display an item in the detail view.
		/// </summary>
		public CatalogItem Item
		{
			get { return _item; }
			set
			{
				// An equal item is ignored, so a second assignment does not rebuild the fields.
				// Assigning null stores null and raises the change but leaves the previous item's
				// display in place.
				if (object.Equals(_item, value))
					return;

				_item = value;

				// Listeners are notified before LoadItem runs, so they see the new Item while the
				// controls still show the old values.
				OnPropertyChanged("Item");

				if (value != null)
					LoadItem(value);
			}
		}
        
        /// <summary>
        /// Every theme lookup in this view goes through this property, and the property always
        /// returns the shared default theme.
        /// </summary>
        public ThemeManager Theme
        {
            get
            {
                return ThemeManager.DefaultTheme;
            }
        }
        
        private CatalogItem _item;

		/// <summary>
		/// These header controls are created in the constructor and then rewritten by LoadItem and
		/// UpdateItemDisplay.
		/// </summary>
		private readonly Image CoverImage;
		private readonly Label OperationProgressLabel;
		private readonly ProgressBar OperationProgressBar;
		private readonly Label TitleLabel;
		private readonly Button ActionButton;
		private readonly Button ProofButton;
		private readonly Button RemoveButton;

		/// <summary>
		/// These are public so that outside code can reach the description and about sections,
		/// including the loaded command, which is given this view.
		/// </summary>
		public readonly Label DescriptionLabel;
		public readonly Label DescriptionField;
		public readonly BoxView DescriptionSeparator;
		public readonly Label AboutLabel;
		public readonly Grid AboutFields;
		public readonly StackLayout ContentLayout;
		/// <summary>
		/// This is kept so that OnSizeAllocated can reset the scroll position on both layouts.
		/// </summary>
		readonly ScrollView ScrollView;

		/// <summary>Fired when the action button is clicked.</summary>
		public event EventHandler OnActionButtonClicked;
		/// <summary>Fired when the proof button is clicked.</summary>
		public event EventHandler OnProofButtonClicked;
		/// <summary>Fired when the remove button is clicked.</summary>
		public event EventHandler OnRemoveButtonClicked;

		/// <summary>
		/// Main constructor.
		/// </summary>
		public ShelfDetailView(CatalogItem item)
		{
			// The flow direction is set first, because the DescriptionField alignment below reads
			// FlowDirection.
			FlowDirection = App.CurrentFlowDirection;
            
            BackgroundColor = Theme.GetColor("detail.background.primary.color");

            // The theme's default cover is shown until LoadItem replaces it with the item's own
            // image.
            CoverImage = new Image
            {
                Source = FileManager.ReadLocalImage(Theme.GetPicture("items.section.default.cover.picture")),
                HorizontalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                HeightRequest = Theme.GetInteger("detail.layout.cover.height")
            };

            // On phones the cover stretches across the width; on other devices it is held at 150
            // units wide.
            if (Device.Idiom == TargetIdiom.Phone)
				CoverImage.HorizontalOptions = LayoutOptions.FillAndExpand;
			else
				CoverImage.WidthRequest = 150;
            
			// These legend styles are shared by the progress label, the description text and, in
			// LoadItem, the values in the about table.
			var legendColor = Theme.GetColor("detail.section.field.text.color");
			var legendFontFamily = Theme.GetString("detail.section.field.font.family");
			var legendFontSize = Theme.GetFloat("detail.section.field.font.size");
			var legendFontAttributes = Theme.GetFontAttributes("detail.section.field.font.attributes");

			// The label stays hidden until UpdateItemDisplay finds a running operation, and the
			// operation's message then replaces the text.
			OperationProgressLabel = new Label
			{
				HorizontalOptions = Device.Idiom == TargetIdiom.Phone ? LayoutOptions.CenterAndExpand : LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				Text = " ",
				FontFamily = legendFontFamily,
				FontSize = legendFontSize,
				FontAttributes = legendFontAttributes,
				TextColor = legendColor,
				IsVisible = false,
			};

			// The bar has the same width as the action buttons and is shown only while an
			// operation is in progress.
			OperationProgressBar = new ProgressBar
			{
				HorizontalOptions = Device.Idiom ==  TargetIdiom.Phone ? LayoutOptions.Center : LayoutOptions.Start,
				VerticalOptions = LayoutOptions.End,
				WidthRequest = Theme.GetInteger("detail.actionbutton.size.w"),
				IsVisible = false,
				ProgressColor = Theme.GetColor("text.link.color"),
			};
			
			TitleLabel = new Label
			{
				HorizontalTextAlignment = Device.Idiom == TargetIdiom.Phone ? TextAlignment.Center : TextAlignment.Start,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Text = "Title",
                FontFamily = Theme.GetString("detail.title.font.family"),
                FontSize = Theme.GetFloat("detail.title.font.size"),
                FontAttributes = Theme.GetFontAttributes("detail.title.font.attributes"),
                TextColor = Theme.GetColor("detail.title.text.color"),
			};

			// The button stays hidden until UpdateItemDisplay finds the item or its proof
			// available in the library catalog.
			RemoveButton = new Button
			{
				HorizontalOptions = Device.Idiom == TargetIdiom.Phone ? LayoutOptions.Center : LayoutOptions.Start,
				VerticalOptions = LayoutOptions.End,

				Text = LocalizedStrings.RemoveFromLibrary,
				BackgroundColor = Theme.GetColor("detail.actionbutton.danger.background.color"),
                FontFamily = Theme.GetString("detail.actionbutton.font.family"),
                FontSize = Theme.GetFloat("detail.actionbutton.font.size"),
                FontAttributes = Theme.GetFontAttributes("detail.actionbutton.font.attributes"),
                TextColor = Theme.GetColor("detail.actionbutton.danger.text.color"),
                WidthRequest = Theme.GetInteger("detail.actionbutton.size.w"),
                HeightRequest = Device.OnPlatform<double>(Theme.GetInteger("detail.actionbutton.size.h"), -1, -1),
				IsVisible = false
            };
			// The original sender and arguments are forwarded. The null check skips raising the
			// event when nobody has subscribed.
			RemoveButton.Clicked += delegate(object o, EventArgs e)
			{
				if (OnRemoveButtonClicked != null)
					OnRemoveButtonClicked(o, e);
			};

			ActionButton = new Button
			{
				HorizontalOptions = Device.Idiom == TargetIdiom.Phone ? LayoutOptions.Center : LayoutOptions.Start,
				VerticalOptions = LayoutOptions.End,
				
				Text = LocalizedStrings.Download,
				BackgroundColor = Theme.GetColor("detail.actionbutton.background.color"),
                FontFamily = Theme.GetString("detail.actionbutton.font.family"),
                FontSize = Theme.GetFloat("detail.actionbutton.font.size"),
                FontAttributes = Theme.GetFontAttributes("detail.actionbutton.font.attributes"),
                TextColor = Theme.GetColor("detail.actionbutton.text.color"),
                WidthRequest = Theme.GetInteger("detail.actionbutton.size.w"),
                HeightRequest = Device.OnPlatform<double>(Theme.GetInteger("detail.actionbutton.size.h"), -1, -1),
			};
			// The click is routed through a Command and raised with ActionButton as sender and
			// empty arguments.
			ActionButton.Command = new Command(() =>
			{
				if (OnActionButtonClicked != null)
					OnActionButtonClicked(ActionButton, EventArgs.Empty);
			});

			ProofButton = new Button
			{
				HorizontalOptions = Device.Idiom == TargetIdiom.Phone ? LayoutOptions.Center : LayoutOptions.Start,
				VerticalOptions = LayoutOptions.End,
				
				Text = LocalizedStrings.GetSample,
				BackgroundColor = Theme.GetColor("detail.actionbutton.background.color"),
                FontFamily = Theme.GetString("detail.actionbutton.font.family"),
                FontSize = Theme.GetFloat("detail.actionbutton.font.size"),
                FontAttributes = Theme.GetFontAttributes("detail.actionbutton.font.attributes"),
                TextColor = Theme.GetColor("detail.actionbutton.text.color"),
                WidthRequest = Theme.GetInteger("detail.actionbutton.size.w"),
                HeightRequest = Device.OnPlatform<double>(Theme.GetInteger("detail.actionbutton.size.h"), -1, -1),
				IsVisible = false,
			};
			// This is handled like the action button, except that a new EventArgs instance is
			// passed.
			ProofButton.Command = new Command(() =>
			{
				if (OnProofButtonClicked != null)
					OnProofButtonClicked(ProofButton, new EventArgs());
			});
			
			// The transparent expanding BoxView takes up the spare height, so the progress
			// controls and buttons sit at the bottom of the text column, under the title.
			var texts = new StackLayout
			{
				Children =
				{
					TitleLabel,
					new BoxView
					{
						BackgroundColor = Color.Transparent,
						VerticalOptions = LayoutOptions.FillAndExpand
					},
					OperationProgressLabel,
					OperationProgressBar,
					ActionButton,
					ProofButton,
					RemoveButton,
				},
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};
			
			if (Device.Idiom == TargetIdiom.Phone)
			{
				// On phones a fixed gap of one layout padding is inserted at index 1, directly
				// after the title and before the expanding spacer.
				texts.Children.Insert(1, new BoxView
				{
					Color = Color.Transparent,
					BackgroundColor = Color.Transparent,
					HeightRequest = Theme.GetInteger("detail.layout.padding")
				});
			}

			// On phones the header is vertical, with the cover above the text; on other devices
			// the cover sits to the left of the text.
			Layout<View> header = new StackLayout
			{
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Fill,
				BackgroundColor = Theme.GetColor("detail.background.secondary.color"),
				Orientation = (Device.Idiom == TargetIdiom.Phone ? StackOrientation.Vertical : StackOrientation.Horizontal),
                Padding = Theme.GetInteger("detail.layout.padding"),
                Spacing = Theme.GetInteger("detail.layout.padding")
            };
			header.Children.Add(CoverImage);
            header.Children.Add(texts);

			if (Device.Idiom != TargetIdiom.Phone)
			{
				// The 10-unit padding enlarges the tap area around the icon, and the −10 margin
				// cancels that padding so the icon stays against the header's edge.
				var closeButton = new ImageButton
				{
					Source = "xr_X.png",
					BackgroundColor = Color.Transparent,

					HeightRequest = 42,
					WidthRequest = 42,
					Padding = 10,
					Margin = -10,

					Command = new Command(() => this.PopParentPageAsync()),

					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.End
				};

				// This gives screen readers a name for a button that has only an image.
				AutomationProperties.SetName(closeButton, LocalizedStrings.Close);
				header.Children.Add(closeButton);
			}

			// These title styles are shared by the Description and About headings.
			var titleColor = Theme.GetColor("detail.section.title.text.color");
			var titleFontFamily = Theme.GetString("detail.section.title.font.family");
			var titleFontSize = Theme.GetFloat("detail.section.title.font.size");
			var titleFontAttributes = Theme.GetFontAttributes("detail.section.title.font.attributes");

			DescriptionLabel = new Label
			{
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Text = LocalizedStrings.Description,
				TextColor = titleColor,
				FontFamily = titleFontFamily,
				FontSize = titleFontSize,
				FontAttributes = titleFontAttributes
			};
			// LoadItem replaces this initial text when the item has a description and hides the
			// field when it has none.
			DescriptionField = new Label
			{
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Text = "Nulla vitae elit libero, a pharetra augue.",
				VerticalOptions = LayoutOptions.Start,
				TextColor = legendColor,
				FontFamily = legendFontFamily,
				FontSize = legendFontSize,
				FontAttributes = legendFontAttributes,
				HorizontalTextAlignment = Device.RuntimePlatform=="iOS" && FlowDirection == FlowDirection.RightToLeft ? TextAlignment.End : TextAlignment.Start
			};
			TapGestureRecognizer clickDesc = new TapGestureRecognizer();
			// When Item has a description, a tap replaces the shortened text and its link span
			// with a single span holding the description of the item given to the constructor.
			clickDesc.Tapped += (o, e) => {
                if (Item.Description != null)
                {
					var desc = new FormattedString();
                    desc.Spans.Add(new Span { Text = item.Description });
					DescriptionField.FormattedText = desc;
                }
            };
			DescriptionField.GestureRecognizers.Add(clickDesc);

			AboutLabel = new Label
			{
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Text = LocalizedStrings.About,
				TextColor = titleColor,
				FontFamily = titleFontFamily,
				FontSize = titleFontSize,
				FontAttributes = titleFontAttributes
			};
			// Column 0 sizes to the longest label and column 1 takes the remaining width; LoadItem
			// adds one auto-height row per shown field.
			AboutFields = new Grid
			{
				VerticalOptions = LayoutOptions.Start,
				ColumnSpacing = 15,
				RowSpacing = 5,
				ColumnDefinitions =
				{
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
				},
			};

			ContentLayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.Start,
                Padding = Theme.GetInteger("detail.layout.padding"),
                Spacing = Theme.GetInteger("detail.layout.spacing"),
				Children =
				{
					DescriptionLabel,
					DescriptionField,
					new BoxView { HeightRequest = 1,BackgroundColor = Theme.GetColor("detail.background.secondary.color") } .Assign(out DescriptionSeparator),
					AboutLabel,
					AboutFields
				},
			};
			View content;

			// On phones the header and content scroll together. On other devices the header stays
			// fixed and only ContentLayout scrolls beneath it.
			if (Device.Idiom == TargetIdiom.Phone)
			{
				var ct = new StackLayout
				{
					Children =
					{
						header,
						ContentLayout
					},
					Spacing = 0,
					VerticalOptions = LayoutOptions.Start
				};
				var scrollView = new ScrollView
				{
					VerticalOptions = LayoutOptions.Fill,
					Content = ct
				};
				ScrollView = scrollView;
				content = scrollView;
			}
			else
			{
				var scrollView = new ScrollView
				{
					VerticalOptions = LayoutOptions.FillAndExpand,
					Content = ContentLayout
				};
				ScrollView = scrollView;
				content = new StackLayout
				{
					Children =
					{
						header,
						scrollView
					},
					VerticalOptions = LayoutOptions.StartAndExpand,
					Spacing = 0
				};
			}

			// The item is assigned only after every control exists, because the setter calls
			// LoadItem, which writes into them. A null item leaves the default texts.
			Item = item;

			// Execute loaded command
			if (App.CustomActions.DetailViewLoadedCommand != null)
				App.CustomActions.DetailViewLoadedCommand.Execute(this);

			// The view's content is set last, once the chosen layout has been built.
			VerticalOptions = LayoutOptions.Fill;
			Content = content;
		}
		
		#region IPresentableDismissableView implementation

		/// <summary>
		/// Called by UI manager to set data when presenting this view.
		/// </summary>
		public void Presented()
		{
			// The display is refreshed here because the item's status may have changed since
			// LoadItem ran. The page view is recorded with the item's id.
			if (Item != null)
			{
				UpdateItemDisplay(Item.Id, Item);

				// Track page - detail, catalog item called
				Analytics.Current.TrackPage("detail", Item.Id);
			}

			// Only the id arrives with this message, so the item and operation are looked up
			// again. Ids other than the item's or its proof's are ignored.
			Notifications.Subscribe(this, Notifications.Message.CatalogItemStatusChanged, null, (o, args) =>
			{
				var itemid = o as string;
				if (string.IsNullOrEmpty(itemid) || (itemid != Item.Id && itemid != Item.ProofId))
					return;

				// Exceptions from the refresh are swallowed so that they do not leave the
				// notification handler.
				try
				{
					UpdateItemDisplay(Item.Id);
				}
				catch (Exception)
				{
				}

			});
			
			// The operation is passed as cachedOperation, so UpdateItemDisplay skips the button
			// refresh and updates only the progress label and bar.
			Notifications.Subscribe(this, Notifications.Message.CatalogOperationProgressChanged, null, (o, args) =>
			{
				var op = o as CatalogOperationFetchItemBase;
				if (op == null || Item == null || (op.CatalogItemId != Item.Id && op.CatalogItemId != Item.ProofId))
					return;

				try
				{
					UpdateItemDisplay(Item.Id, Item, op);
				}
				catch (Exception)
				{
				}
				
			});

			// A change in login status can change the item's status, and with it the action label
			// and which buttons are visible.
			Notifications.Subscribe(this, Notifications.Message.LoginStatusChanged, null, (o, args) =>
			{
				if (Item != null)
					UpdateItemDisplay(Item.Id, Item);
			});

			// If the removed item is the one shown, the page is closed. If it is the item's proof,
			// the display is refreshed so the remove and sample buttons reflect the removal.
			Notifications.Subscribe(this, Notifications.Message.CatalogItemRemoved, null, async (o, args) =>
			{
				var item = o as CatalogItem;
				if (item == null || Item == null)
					return;

				if (item.Id == Item.Id)
				{
					// If main item removed, return to previous screen
					await this.PopParentPageAsync();
				}
				else if (item.Id == Item.ProofId)
				{
					// Refresh screen
					UpdateItemDisplay(Item.Id, Item);
				}
			});
		}

		/// <summary>
		/// Called by UI manager when this view is dismissed.
		/// </summary>
		public void Dismissed()
		{
			// Each subscription made in Presented is removed here. Presenting the view again
			// subscribes anew.
			Notifications.Unsubscribe(this, Notifications.Message.CatalogItemStatusChanged);
			Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationProgressChanged);
			Notifications.Unsubscribe(this, Notifications.Message.LoginStatusChanged);
			Notifications.Unsubscribe(this, Notifications.Message.CatalogItemRemoved);
		}
		
		#endregion

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// On iOS, each size change schedules a one-shot timer that scrolls back to the top
			// without animation; returning false stops the timer after the first run.
			if (Device.RuntimePlatform == "iOS")
			{
				Device.StartTimer(TimeSpan.FromMilliseconds(1), new Func<bool>(() =>
				{
					try
					{
						ScrollView?.ScrollToAsync(0, 0, false);
					}
					catch (Exception)
					{
					}

					return false;
				}));
			}
		}

		void LoadItem(CatalogItem item)
		{
			#region Get cover image

			// Load image
			if (item.CoverImage.StartsWith("file://"))
			{
				CoverImage.Source = FileManager.ReadLocalImage(item.CoverImage.Replace("file://", ""));
			}
			else
			{
				CoverImage.Source = ImageSource.FromUri(new Uri(item.CoverImage));
			}

			#endregion

			#region Set values in data fields
			TitleLabel.Text = item.Title;

            if (!string.IsNullOrEmpty(item.Description))
            {
                // For example, a 350-character description shows its first 200 characters, then "
                // ... ", then a lowercase "more" span in the link color, which the tap handler
                // expands. A description of exactly 200 characters is shown whole.
                if (item.Description.Length > 200)
                {
                    var desc = new FormattedString();
                    desc.Spans.Add(new Span { Text = item.Description.Substring(0, 200) + " ... " });
					desc.Spans.Add(new Span { Text = LocalizedStrings.More.ToLower(), ForegroundColor = Theme.GetColor("text.link.color") });
					DescriptionField.FormattedText = desc;
				}
                else
                {
                    DescriptionField.Text = item.Description;
                }
            }
            else
            {
                // With no description, the heading, the text and the separator are all hidden.
                DescriptionLabel.IsVisible = false;
                DescriptionField.IsVisible = false;
                DescriptionSeparator.IsVisible = false;
            }
			
			// Collect about data for the view to display
			var aboutFields = new Dictionary<string, string>();

			if (!string.IsNullOrEmpty(item.Author))
				aboutFields.Add(LocalizedStrings.Author, item.Author);

			if (!string.IsNullOrEmpty(item.Publisher))
				aboutFields.Add(LocalizedStrings.Publisher, item.Publisher);
			
			// Custom metadata is listed only while a remote catalog is loaded, and values that are
			// blank or whitespace are skipped.
			if (CatalogManager.RemoteCatalog != null)
			{
				foreach (var metaValue in item.CustomMetadata)
				{
					if (string.IsNullOrWhiteSpace(metaValue.LocalizedValue))
						continue;

					// FirstOrDefault returns null when the remote catalog does not define the key
					// name. Such values are skipped.
					var metakey = CatalogManager.RemoteCatalog.GetItemMetadataKeys().Where(k => k.Name == metaValue.KeyName).FirstOrDefault();

					if (metakey == null || !metakey.IncludeInDetails)
						continue;

					// A name already listed (a repeated metadata name, or the author or publisher
					// label) keeps its first value.
					if (aboutFields.ContainsKey(metakey.LocalizedName))
						continue;
					aboutFields.Add(metakey.LocalizedName, metaValue.LocalizedValue);
				}
			}
			
			if (!string.IsNullOrEmpty(item.Copyright))
				aboutFields.Add("Copyright", item.Copyright);

			// With the format "0.0" and the current culture, 12.34 is shown as "12.3 MB", or "12,3
			// MB" in cultures that use a decimal comma.
			if (item.FileSizeMB > 0)
				aboutFields.Add(LocalizedStrings.Size, item.FileSizeMB.ToString("0.0", App.CurrentCulture.NumberFormat) + " MB");

			if (item.PagesCount > 0)
				aboutFields.Add(LocalizedStrings.Pages, item.PagesCount.ToString());

            // If formatting throws, the rows not yet added are left out. A Published row that was
            // already added stays. The Published row appears only in the Shelf idiom.
            try
            {
                if (App.CurrentIdiom == App.Idiom.Shelf)
                    aboutFields.Add(LocalizedStrings.Published, item.LastUpdate.ToString(App.CurrentCulture.DateTimeFormat.LongDatePattern, App.CurrentCulture));
                if (item.InstallDate.HasValue)
                    aboutFields.Add(LocalizedStrings.Installed, item.InstallDate.Value.ToString(App.CurrentCulture.DateTimeFormat.FullDateTimePattern, App.CurrentCulture));
            }
            catch (Exception) { }


			var legendColor = Theme.GetColor("detail.section.field.text.color");
			var legendFontFamily = Theme.GetString("detail.section.field.font.family");
			var legendFontSize = Theme.GetFloat("detail.section.field.font.size");
			var legendFontAttributes = Theme.GetFontAttributes("detail.section.field.font.attributes");
			var labelColor = Theme.GetColor("detail.section.label.text.color");
			var labelFontFamily = Theme.GetString("detail.section.label.font.family");
			var labelFontSize = Theme.GetFloat("detail.section.label.font.size");
			var labelFontAttributes = Theme.GetFontAttributes("detail.section.label.font.attributes");

			// curRow starts at −1 so that the first field kept lands in row 0.
			AboutFields.Children.Clear();
			var curRow = -1;
			foreach (var field in aboutFields)
			{
				// Empty values and the literal "0" are skipped, so they neither take a row nor
				// advance curRow.
				if (field.Value.Length == 0 || field.Value == "0")
					continue; // no value

				curRow++;
				AboutFields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				AboutFields.Children.Add(new Label
				{
					Text = field.Key,
					TextColor = labelColor,
					FontFamily = labelFontFamily,
					FontSize = labelFontSize,
					FontAttributes = labelFontAttributes,
					HorizontalOptions = LayoutOptions.End,
					LineBreakMode = LineBreakMode.NoWrap
				}, 0, curRow);

				AboutFields.Children.Add(new Label
				{
					HorizontalOptions = LayoutOptions.StartAndExpand,
					Text = field.Value,
					TextColor = legendColor,
					FontFamily = legendFontFamily,
					FontSize = legendFontSize,
					FontAttributes = legendFontAttributes
				}, 1, curRow);
			}
			#endregion

			// The fields are filled first, and then the status-dependent buttons and progress
			// controls are brought up to date.
			UpdateItemDisplay(item.Id, item);
		}

		/// <summary>
		/// Without cachedOperation, the button colors, labels and visibility are recomputed and
		/// then the progress part runs. With cachedOperation, only the progress part runs.
		/// </summary>
		void UpdateItemDisplay(string itemid, CatalogItem cachedItem = null, CatalogOperation cachedOperation = null)
		{
			// This guards against calls made before the buttons exist.
			if (ActionButton == null)
				return;

			var status = CatalogManager.GetItemStatus(itemid, cachedItem, cachedOperation);

			if (cachedOperation == null)
			{
				var item = cachedItem ?? CatalogManager.GetItem(itemid);

				// Only an unstoppable operation disables the action button; a stoppable operation
				// leaves it enabled.
				ActionButton.IsEnabled = status != CatalogItem.Status.OperationInProgressUnstoppable;
				OperationProgressLabel.IsVisible = status == CatalogItem.Status.OperationInProgressStoppable || status == CatalogItem.Status.OperationInProgressUnstoppable;
				OperationProgressBar.IsVisible = status == CatalogItem.Status.OperationInProgressStoppable || status == CatalogItem.Status.OperationInProgressUnstoppable;

				if (status == CatalogItem.Status.Readable)
				{
					ActionButton.TextColor = Theme.GetColor("detail.actionbutton.success.text.color");
					ActionButton.BackgroundColor = Theme.GetColor("detail.actionbutton.success.background.color");
				}
				else
				{
					ActionButton.BackgroundColor = Theme.GetColor("detail.actionbutton.background.color");
					ActionButton.TextColor = Theme.GetColor("detail.actionbutton.text.color");
				}
				

				ActionButton.Text = CatalogManager.GetItemDefaultActionLabel(status, itemid, item);

				// This reads OperationProgressBar.IsVisible, which was set just above, so the
				// remove button stays hidden while an operation is in progress.
				RemoveButton.IsVisible =
					CatalogManager.LibraryCatalog != null
					&& OperationProgressBar.IsVisible == false
					&& (
						CatalogManager.LibraryCatalog.IsItemAvailable(itemid)
						|| (!string.IsNullOrEmpty(item.ProofId) && CatalogManager.LibraryCatalog.IsItemAvailable(item.ProofId))
					)
					;

				// A sample button appears only for an item that has a proof and a status of Locked
				// or Downloadable. Its text reads "read" when the proof is already Readable and
				// "get" otherwise.
				if (!string.IsNullOrEmpty(item.ProofId) && (status == CatalogItem.Status.Locked || status == CatalogItem.Status.Downloadable))
				{
					if (cachedItem == null)
						CatalogManager.GetItem(item.ProofId);

					if (CatalogManager.GetItemStatus(item.ProofId) == CatalogItem.Status.Readable)
					{
						ProofButton.Text = LocalizedStrings.ReadSample;
					}
					else
					{
						ProofButton.Text = LocalizedStrings.GetSample;
					}
					ProofButton.IsVisible = true;
				}
				else
				{
					ProofButton.IsVisible = false;
				}
			}

			if (status == CatalogItem.Status.OperationInProgressStoppable || status == CatalogItem.Status.OperationInProgressUnstoppable)
			{
				// If no current operation is found, the method returns and the previous progress
				// text and value remain.
				var op = cachedOperation ?? CatalogManager.GetCatalogItemCurrentOperation(itemid);
				if (op == null)
					return;
				OperationProgressLabel.Text = op.ProgressMessage;
				// On Android the bar animates to the new value over 500 ms; on other platforms the
				// value is set at once.
				if (Device.RuntimePlatform == "Android")
					OperationProgressBar.ProgressTo(op.Progress, 500, Easing.CubicInOut);
				else
					OperationProgressBar.Progress = op.Progress;
			}
		}
	}
}
