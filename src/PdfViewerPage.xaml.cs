/*
 * Hosts a Syncfusion PDF viewer page that a PdfViewerPageViewModel drives. The constructor hides
 * most toolbar items and wires up events from both the control and the view model. Init limits
 * device orientations and asks the view model to load the document. When the view model raises
 * ViewerShouldLoadDocument, the file is streamed into the control. The loaded event, or on Android
 * a polling timer, reports the page count back to the view model. CloseViewer unhooks every
 * handler, pops popups, closes the viewer, restores orientations and only then unloads the
 * document.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfPdfViewer.XForms;


namespace ValroVan
{
    public partial class PdfViewerPage : ContentPage, IViewer
    {
        /// <summary>
        /// A new token source is stored here on each non-Android load, just before it is passed to
        /// LoadDocumentAsync.
        /// </summary>
        private CancellationTokenSource LoadingCTS;
        
        public string ViewerIdentifier { get { return "PdfViewer"; } }
        /// <summary>
        /// This is null if BindingContext holds another type, which is why CloseViewer and
        /// OnPdfDocumentLoaded check it before use.
        /// </summary>
        public PdfViewerPageViewModel ViewModel{ get { return BindingContext as PdfViewerPageViewModel; } }





        public PdfViewerPage ()
        {
            
            // This must run first so that pdfViewerControl, toolbarView and the other XAML
            // elements exist before the lines below touch them.
            InitializeComponent ();

            // View model
            BindingContext = new PdfViewerPageViewModel ();

            // Syncfusion toolbar configuration
            pdfViewerControl.Toolbar.SetToolbarItemVisibility ("print", false);
            pdfViewerControl.Toolbar.SetToolbarItemVisibility ("save", false);
            pdfViewerControl.Toolbar.SetToolbarItemVisibility ("undo", false);
            pdfViewerControl.Toolbar.SetToolbarItemVisibility ("redo", false);
            pdfViewerControl.Toolbar.SetToolbarItemVisibility ("more-options", false);
            pdfViewerControl.Toolbar.SetToolbarItemVisibility ("annotation", false);
            pdfViewerControl.Toolbar.SetToolbarItemVisibility ("search", false);
            pdfViewerControl.Toolbar.SetToolbarItemVisibility ("page-view-mode", false);


            // Syncfusion events
            pdfViewerControl.DocumentLoaded += OnPdfDocumentLoaded;
            pdfViewerControl.Tapped += OnPdfTapped;

            // View model events
            ViewModel.ViewerShouldClose += OnCloseViewerRequest;
            ViewModel.ViewerShouldLoadDocument += OnLoadDocumentRequest;
            // BindingContext was assigned above, so ViewModel is non-null here. CloseViewer
            // removes all three subscriptions again.
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;

        }

        public async Task Init (string itemId, string pdfFilePath)
        {

            // Rotation is limited to the portrait and landscape settings from app config while the
            // viewer is open. CloseViewer clears these temporary orientations.
            DeviceManager.SetTemporarySupportedInterfaceOrientations (
                App.Config.Reader.PdfViewer.Orientation.Portrait,
                App.Config.Reader.PdfViewer.Orientation.Landscape
            );

            await ViewModel.LoadDocument (itemId, pdfFilePath);
        }

        public async Task CloseViewer ()
        {

            // Clean up
            if (ViewModel != null) {
                ViewModel.IsLoaded = false;
                // The handlers are removed so the view model and the control no longer call into a
                // page that is closing.
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                ViewModel.ViewerShouldLoadDocument -= OnLoadDocumentRequest;
                ViewModel.ViewerShouldClose -= OnCloseViewerRequest;
            }
            pdfViewerControl.DocumentLoaded -= OnPdfDocumentLoaded;
            pdfViewerControl.Tapped -= OnPdfTapped;

            // Close any opened popup
            await UIManager.Current.PopAllPopups (true);

            // Close viewer
            // (and reset device orientation)
            if (Device.RuntimePlatform == Device.iOS) {
                // Restore preferred orientation first, so that navbar
                // is initialized with correct sizes
                DeviceManager.ClearTemporarySupportedInterfaceOrientations();
                await PdfViewer.CloseViewer (this);
            } else {
                // On platforms other than iOS, orientations are restored only after the viewer has
                // closed.
                await PdfViewer.CloseViewer (this);
                DeviceManager.ClearTemporarySupportedInterfaceOrientations();
            }

            // Unload Syncfusion PdfViewer
            // (WE MUST close the viewer BEFORE unloading the document!
            // otherwise we get a NullPointerException on Android)
            pdfViewerControl.Unload ();

        }

        public void AddToolbarButton (string icon, Command command)
        {
            // The style is looked up by key in the page's own resources and cast to Style.
            var button = new ImageButton {
                Source = icon,
                Command = command,
                Style = (Style)Resources ["NavBarImageButton"]

            };
            // Each button goes just before miniPlayerSpacer, so buttons keep call order. For
            // example, A lands at the spacer's index i, pushing the spacer to i+1, so B then lands
            // at i+1, giving A, B, spacer.
            toolbarView.Children.Insert (
                toolbarView.Children.IndexOf (miniPlayerSpacer),
                button
            );
        }





        // GUI Events

        private async void OnCloseViewerRequest (object sender, EventArgs args)
        {
            await CloseViewer ();
        }

        private async void OnLoadDocumentRequest (object sender, EventArgs args)
        {

            // The stream is opened from whatever path the view model holds at the moment the
            // request arrives.
            var pdfStream = FileManager.GetStream (ViewModel.PdfFilePath);
            // LoadDocument() -> Android | LoadDocumentAsync() -> iOS
            if (Device.RuntimePlatform == Device.Android) {
                pdfViewerControl.LoadDocument (pdfStream);
                // On some Android devices the DocumentLoaded event is not called, but when
                // our view model is set to IsLoaded = true we get a NullReferenceException
                // because the document has not been loaded yet
                // This is a Syncfusion bug and I work around it with a timer.
                Device.StartTimer (TimeSpan.FromSeconds (.5), () => {
                    // The timer fires every half second. Returning true keeps it polling while
                    // PageCount is 0; returning false stops it right after the loaded handler
                    // runs.
                    if (pdfViewerControl.PageCount == 0) { return true; }
                    OnPdfDocumentLoaded (this, EventArgs.Empty);
                    return false;
                });
            } else {
                // A fresh token source is created for each load and kept in LoadingCTS.
                await pdfViewerControl.LoadDocumentAsync (pdfStream, LoadingCTS = new CancellationTokenSource ());
            }

        }

        private async void OnViewModelPropertyChanged (object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals ("IsTocVisible")) {
                // The pane is toggled rather than set from a value, so each IsTocVisible
                // notification flips it. The mini player is also hidden so it does not overlap the
                // pane.
                pdfViewerControl.BookmarkPaneVisible = !pdfViewerControl.BookmarkPaneVisible;
                await HideBackgroundAudioMiniPlayer ();
            }
        }

        private async void OnPdfTapped (object sender, EventArgs e)
        {
            // Hiding the toolbar also hides the mini player, but showing the toolbar does not
            // bring the mini player back.
            bool newAccessoryViewsVisibility = !toolbarView.IsVisible;
            if (!newAccessoryViewsVisibility) {
                await HideBackgroundAudioMiniPlayer ();
            }
            toolbarView.IsVisible = newAccessoryViewsVisibility;
        }

        private void OnPdfDocumentLoaded (object sender, EventArgs args)
        {
            // The control is made fully opaque once the document reports its pages.
            pdfViewerControl.Opacity = 1;
            if (ViewModel != null) {
                ViewModel.PagesCount = pdfViewerControl.PageCount;
                ViewModel.OnPdfDocumentLoaded ();
                // The optional app-level command runs only when one is configured, and it receives
                // this page.
                App.CustomActions.PdfViewerLoadedCommand?.Execute (this);
            }
        }

        // Background audio mini player tap events

        private async Task HideBackgroundAudioMiniPlayer ()
        {
            // A TranslationY of zero or more means the view is in its shown position. It slides up
            // 185 units over 300 ms and is then made invisible.
            if (backgroundAudioMiniPlayerControlsView.TranslationY >= 0) {
                await backgroundAudioMiniPlayerControlsView.TranslateTo (0, -185, 300, Easing.CubicOut);
                backgroundAudioMiniPlayerControlsView.IsVisible = false;
            }
        }

        private async void OnBackgroundAudioMiniPlayerTapped (object sender, EventArgs args)
        {
            // A negative TranslationY means the view is hidden. It is made visible before sliding
            // down to 0 so that the animation can be seen.
            if (backgroundAudioMiniPlayerControlsView.TranslationY < 0) {
                backgroundAudioMiniPlayerControlsView.IsVisible = true;
                await backgroundAudioMiniPlayerControlsView.TranslateTo (0, 0, 300, Easing.CubicOut);
            } else {
                await HideBackgroundAudioMiniPlayer ();
            }
        }





        // Page Events

        protected override void OnAppearing ()
        {
	        base.OnAppearing ();
        }

        protected override void OnDisappearing ()
        {
	        base.OnDisappearing ();
        }

        protected override bool OnBackButtonPressed ()
        {
            // Handle hardware back button press

            CloseViewer ();
            // Returning true suppresses the default back navigation. CloseViewer is started
            // without awaiting, so the close finishes asynchronously.
            return true;
        }






    }


}
