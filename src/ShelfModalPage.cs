/*
 * Wraps a given view in a modal content page, stacked under a zero-height transparent spacer
 * exposed as TopPaddingView, and applies the app's flow direction, an empty back-button title and
 * any toolbar items supplied. On iOS, each time the page appears, a content view that implements
 * IScrollableView has its main scroll view sent back to the top without animation.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ValroVan
{
	public class ShelfModalPage : ContentPage
	{
	    BoxView _TopPaddingView;
		public BoxView TopPaddingView
	    {
		    get { return _TopPaddingView; }
		    set
		    {
			    // Assigning the same view again raises no change notification.
			    if (Equals(_TopPaddingView, value))
			    {
				    return;
			    }

			    _TopPaddingView = value;
			    OnPropertyChanged(nameof(TopPaddingView));
		    }
	    }

	    public ShelfModalPage(View content, params ToolbarItem[] toolbarItems)
	    {
		    FlowDirection = App.CurrentFlowDirection;

		    TopPaddingView = new BoxView
		    {
			    BackgroundColor = Color.Transparent,
				HeightRequest = 0
			};

			Content = new StackLayout { Margin = 0, Spacing = 0, Children = { TopPaddingView, content } };

			NavigationPage.SetBackButtonTitle(this, string.Empty);

		    if (toolbarItems != null && toolbarItems.Length > 0)
		    {
			    foreach (var toolbarItem in toolbarItems)
			    {
				    ToolbarItems.Add(toolbarItem);
			    }
		    }
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

		    if (Device.RuntimePlatform == Device.iOS)
		    {
		        try
		        {
					// Index 1 is the supplied content view, since the spacer is child 0.
					var scrollableContent = (Content as StackLayout)?.Children[1] as IScrollableView;
					if (scrollableContent != null)
		            {
					    // With no scroll view, an already completed task is awaited; any exception
					    // is swallowed so appearing goes on regardless.
					    await (scrollableContent.MainScrollView?.ScrollToAsync(0, 0, false) ?? Task.FromResult(true));
					}
				}
				catch (Exception)
		        {
					// Nothing to do.
				}
			}
		}
	}
}
