/*
 * Shows XPUBPage items as a list, wrapping each page in a ListItem built from the view and the
 * page; cells cast that wrapper's Parent back to this view to reach its commands. Setting
 * PagesSource rebuilds ItemsSource from those wrappers. Setting SelectedPage, when
 * SyncSelectedPage is on, moves the highlight to the wrapper holding that same page object and
 * scrolls it into view. ContentRotation and DeleteCommand both feed UpdateItemTemplate, which
 * picks the cell type, and built-in selection is off, so highlighting comes only from the
 * wrappers' IsSelected flag.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Plugin.CurrentActivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Ioc;
 
namespace ValroVan
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class XReaderPageListView : ListView
	{

		/// <summary>
		/// When false, SelectedPage changes leave the rows untouched, and a tapped cell clears its
		/// own highlight again after a short delay.
		/// </summary>
		public bool SyncSelectedPage {
			get {
				return _syncSelectedPage;
			}
			set {
				if (_syncSelectedPage == value)
					return;
				
				_syncSelectedPage = value;
				
				OnPropertyChanged("SyncSelectedPage");
			}
		}
        private bool _syncSelectedPage = false;

        /// <summary>
        /// Only exactly 90, -90 or 270 picks a sideways cell; changing the angle swaps ItemTemplate
        /// at once.
        /// </summary>
        public double ContentRotation {
            get {
                return _contentRotation;
            }
            set {
                if (_contentRotation == value)
                    return;
                
                _contentRotation = value;
                
                OnPropertyChanged("ContentRotation");
                UpdateItemTemplate();
            }
        }
        private double _contentRotation = 0;

        public static readonly BindableProperty PagesSourceProperty =
            BindableProperty.Create(
            propertyName: "PagesSource",
            returnType: typeof(List<XPUBPage>),
            declaringType: typeof(XReaderPageListView),
            defaultValue: default(List<XPUBPage>),
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: (BindableObject bindable, object oldvalue, object newvalue) => {
                var view = bindable as XReaderPageListView;
                // A null source clears ItemsSource; otherwise the result is a List, which the
                // SelectedPage handler needs for its cast back.
                view.ItemsSource = (newvalue as List<XPUBPage>)?.Select(p => new ListItem<XPUBPage>(view, p)).ToList();
            },
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        public List<XPUBPage> PagesSource
        {
            get { return (List<XPUBPage>)GetValue(PagesSourceProperty); }
            set
            {
                // List does not override Equals, so a new list holding the same pages still counts
                // as a change and rebuilds every wrapper.
                if (Equals(PagesSource, value))
                    return;
                
                this.SetValue(PagesSourceProperty, value);
                OnPropertyChanged("PagesSource");
            }
        }

        /// <summary>
        /// The wrapper last highlighted through SelectedPage, kept so its highlight can be cleared
        /// before another row is marked.
        /// </summary>
        ListItem<XPUBPage> _selectedItem;

        public static readonly BindableProperty SelectedPageProperty =
            BindableProperty.Create(
            propertyName: "SelectedPage",
            returnType: typeof(XPUBPage),
            declaringType: typeof(XReaderPageListView),
            defaultValue: default(XPUBPage),
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: (BindableObject bindable, object oldvalue, object newvalue) => {

                var view = bindable as XReaderPageListView;
                // With syncing off the value is still stored, but no row changes.
                if(view == null || !view.SyncSelectedPage)
                    return;

                // Before PagesSource is set ItemsSource is null, and the handler stops here.
                var items = view?.ItemsSource as List<ListItem<XPUBPage>>;
                if(items == null)
                    return;

                if(view._selectedItem != null)
                    view._selectedItem.IsSelected = false;
                
                // Casting to object makes == compare references, so a different XPUBPage instance
                // with equal data finds no row and nothing ends up highlighted.
                view._selectedItem = items.FirstOrDefault(i => (object)i.Content == newvalue);

                // Highlighting and scrolling are posted to the main thread. The lambda reads
                // _selectedItem when it runs, not when it was queued. Any exception, such as a row
                // not yet laid out, is swallowed so that setting the property still succeeds.
                if(view._selectedItem != null && !view._selectedItem.IsSelected)
                    Device.BeginInvokeOnMainThread(() => {
                        try {
                            view._selectedItem.IsSelected = true;
                            view.ScrollTo(view._selectedItem, ScrollToPosition.MakeVisible, false);
                        } catch(Exception) {
                            //swallow maybe not appeared yet
                        }
                    });
            },
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);


        public XPUBPage SelectedPage {
            get { return (XPUBPage)GetValue(SelectedPageProperty); }
            set {
                if (Equals(SelectedPage, value))
                    return;

                this.SetValue(SelectedPageProperty, value);
                OnPropertyChanged("SelectedPage");
            }
        }

		public Command<XPUBPage> DeleteCommand {
			get { return (Command<XPUBPage>)GetValue (DeleteCommandProperty); }
			set {
				if (Equals (DeleteCommand, value))
					return;
				
				this.SetValue (DeleteCommandProperty, value);
				OnPropertyChanged ("DeleteCommand");
			}
		}

		public static readonly BindableProperty DeleteCommandProperty =
			BindableProperty.Create (
				propertyName: "DeleteCommand",
				returnType: typeof(Command<XPUBPage>),
				declaringType: typeof(XReaderPageListView),
				defaultValue: default(Command<XPUBPage>),
				defaultBindingMode: BindingMode.OneWay,
				validateValue: null,
				propertyChanged: (BindableObject bindable, object oldvalue, object newvalue) => {
					// Setting or clearing the command switches between the deletable and plain
					// upright cells; rotated rows ignore it.
					var view = bindable as XReaderPageListView;
					if (view != null)
					view.UpdateItemTemplate ();
				},
				propertyChanging: null,
				coerceValue: null,
				defaultValueCreator: null);

		#region ItemSelectedCommand
		/// <summary>
		/// There is no change handler because cells read the command when tapped, so a new command
		/// takes effect on the next tap.
		/// </summary>
		public static readonly BindableProperty ItemSelectedCommandProperty =
			BindableProperty.Create (
				propertyName: "ItemSelectedCommand",
				returnType: typeof(Command<XPUBPage>),
				declaringType: typeof(XReaderPageListView),
				defaultValue: default(Command<XPUBPage>),
				defaultBindingMode: BindingMode.OneWay,
				validateValue: null,
				propertyChanged: (BindableObject bindable, object oldvalue, object newvalue) => {
				},
				propertyChanging: null,
				coerceValue: null,
				defaultValueCreator: null);
		
		public Command<XPUBPage> ItemSelectedCommand {
			get { return (Command<XPUBPage>)GetValue (ItemSelectedCommandProperty); }
			set {
				if (Equals (ItemSelectedCommand, value))
					return;
				
				this.SetValue (ItemSelectedCommandProperty, value);
				OnPropertyChanged ("ItemSelectedCommand");
			}
		}
		#endregion
		
        public XReaderPageListView()
        {
			InitializeComponent ();

            // ItemTemplate is otherwise set only when ContentRotation or DeleteCommand changes, so
            // a cell type is picked here.
            UpdateItemTemplate();

            // With built-in selection off, the only row highlight is the one cells draw from their
            // wrapper's IsSelected.
            this.SelectionMode = ListViewSelectionMode.None;
        }

        /// <summary>
        /// Rows turned a quarter turn (a list laid on its side) use the horizontal cells, whose
        /// thumbnails are turned back upright; upright rows use the plain cell, with a delete action
        /// when DeleteCommand is set.
        /// </summary>
        void UpdateItemTemplate()
        {
            // The angle is compared exactly: 90.5 or 450 both fall through to the upright cells.
            if (ContentRotation == 90)
                ItemTemplate = new DataTemplate(typeof(XReaderPageListViewCellHorizontal));
            else if (ContentRotation == -90 || ContentRotation == 270)
                ItemTemplate = new DataTemplate(typeof(XReaderPageListViewCellHorizontalRtl));
            else if (DeleteCommand != null)
                ItemTemplate = new DataTemplate(typeof(XReaderPageListViewCellDeletable));
            else
                ItemTemplate = new DataTemplate(typeof(XReaderPageListViewCell));
        }
	}
}
