/*
 * Holds the state a PDF viewer page binds to: the item and file shown, loading flags, page count,
 * current page, table-of-contents visibility and an optional audio playlist running in the
 * background. LoadDocument stores the item id and path, sets IsLoading and raises
 * ViewerShouldLoadDocument so the view opens the file. OnPdfDocumentLoaded then expects PagesCount
 * to be set already, restores the last viewed page from viewer preferences and switches the flags
 * to loaded. From then on every page change is saved as a preference under the item id.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ValroVan.Serialization;
using ValroVan.Views;
using Xamarin.Forms;
using Switch = Xamarin.Forms.Switch;

namespace ValroVan
{
    public class PdfViewerPageViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _pdfFilePath;
        private string _itemId;
        private CatalogItem _item;
        private bool _isLoading = true;
        private bool _isLoaded = false;
        private int _pagesCount = 0;
        private bool _isTocVisible = false;
        private bool _isTocBtnVisible = false;
        /// <summary>
        /// Set only in the constructor, when the current viewer is an audio playlist page; null
        /// means there is no background audio.
        /// </summary>
        private MediaPlaylistViewerPageViewModel _backgroundAudioViewModel = null;
        private Command _toggleTocCommand;
        private Command _closeViewerCommand;

        public string PdfFilePath { get { return _pdfFilePath; } private set { if (string.Equals(_pdfFilePath, value, StringComparison.Ordinal)) return; _pdfFilePath = value; OnPropertyChanged(); } }

        public string ItemId { get { return _itemId; } private set { if (string.Equals(_itemId, value, StringComparison.Ordinal)) return; _itemId = value; OnPropertyChanged(); } }
        public CatalogItem Item { get { return _item; } private set { if (Equals(_item, value)) return; _item = value; OnPropertyChanged(); } }
        public bool IsLoading { get { return _isLoading; } set { if (_isLoading == value) return; _isLoading = value; OnPropertyChanged(); } }
        public bool IsLoaded { get { return _isLoaded; } set { if (_isLoaded == value) return; _isLoaded = value; OnPropertyChanged(); } }
        public int PagesCount { get { return _pagesCount; } set { if (_pagesCount == value) return; _pagesCount = value; OnPropertyChanged(); } }
        public bool IsTocVisible { get { return _isTocVisible; } set { if (_isTocVisible == value) return; _isTocVisible = value; OnPropertyChanged(); } }
        public bool IsTocBtnVisible { get { return _isTocBtnVisible; } set { if (_isTocBtnVisible == value) return; _isTocBtnVisible = value; OnPropertyChanged(); } }
        /// <summary>
        /// Also raises HasBackgroundAudio, since that property is derived from this one and has no
        /// setter of its own.
        /// </summary>
        public MediaPlaylistViewerPageViewModel BackgroundAudioViewModel { get { return _backgroundAudioViewModel; } private set { if (Equals(_backgroundAudioViewModel, value)) return; _backgroundAudioViewModel = value; OnPropertyChanged(nameof(HasBackgroundAudio)); OnPropertyChanged(); } }
        public bool HasBackgroundAudio { get { return BackgroundAudioViewModel != null; } }


        private int currentPageNumber = 1;

        public int CurrentPageNumber
        {
            get => currentPageNumber;
            set
            {
                if (value != currentPageNumber)
                {
                    currentPageNumber = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurrentPageNumber)));

                    // Saving waits for IsLoaded so a value set before loading finishes, including
                    // the restore itself, is not written back; zero or negative pages are kept but
                    // never saved.
                    if (IsLoaded && value > 0)
                    {
                        ViewerManager.SetViewerPreference(ItemId, "pdfLastPageNumber", value.ToString());
                    }
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by CloseViewerCommand for the view to close itself.
        /// </summary>
        public event EventHandler ViewerShouldClose;

        /// <summary>
        /// Raised by LoadDocument so the view starts loading PdfFilePath.
        /// </summary>
        public event EventHandler ViewerShouldLoadDocument;

        public Command ToggleTocCommand { get { return _toggleTocCommand; } private set { if (Equals(_toggleTocCommand, value)) return; _toggleTocCommand = value; OnPropertyChanged(); } }

        public Command CloseViewerCommand { get { return _closeViewerCommand; } private set { if (Equals(_closeViewerCommand, value)) return; _closeViewerCommand = value; OnPropertyChanged(); } }

        public PdfViewerPageViewModel()
        {
            this.ToggleTocCommand = new Command(() =>
            {
                this.IsTocVisible = !this.IsTocVisible;
            });

            this.CloseViewerCommand = new Command(() =>
            {
                this.ViewerShouldClose?.Invoke(this, EventArgs.Empty);
            });

            // Read once from app config, when the view model is created.
            this.IsTocBtnVisible = App.Config.Reader.PdfViewer.Toc.Enabled;

            // Captures the playlist view model only if an audio playlist is the current viewer at
            // construction time, so the page can bind to it while the PDF is open.
            if (ViewerManager.CurrentViewer is AudioPlaylistViewerPage)
            {
                this.BackgroundAudioViewModel = ((AudioPlaylistViewerPage)ViewerManager.CurrentViewer).ViewModel;
            }
        }

        /// <summary>
        /// Returns an already completed task; the actual file loading happens in whoever handles
        /// ViewerShouldLoadDocument.
        /// </summary>
        public Task LoadDocument(string itemId, string pdfFilePath)
        {
            this.ItemId = itemId;
            this.Item = CatalogManager.GetItem(itemId, null);
            this.PdfFilePath = pdfFilePath;

            this.IsLoading = true;

            ViewerShouldLoadDocument?.Invoke(this, EventArgs.Empty);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Being async void, callers cannot await it, and on Android the flags flip only after the
        /// delay. Example: a stored "7" with PagesCount 10 moves to page 7; "12" with 10 pages, or
        /// a non-number, leaves the page unchanged; no stored value falls back to "1".
        /// </summary>
        public async void OnPdfDocumentLoaded()
        {
            string pageToNavigate = ViewerManager.GetViewerPreference(ItemId, "pdfLastPageNumber");

            if (string.IsNullOrEmpty(pageToNavigate))
                pageToNavigate = "1";

            int pageToNavigateInt;

            if (int.TryParse(pageToNavigate, out pageToNavigateInt) && pageToNavigateInt <= PagesCount)
            {
                // Setting CurrentPageNumber as soon as this method is called results in a crash on Android
                // See https://github.com/syncfusion/maui-demos/issues/120
                // Not setting the property firstly would result that it is not displayed without first swiping to the next page
                // We therefore wait 2 seconds before setting the property which seems to work in each case
                if (Device.RuntimePlatform == Device.Android)
                    await Task.Delay(2000);
                
                // Set while IsLoaded is still false, so restoring the page does not save it again.
                this.CurrentPageNumber = pageToNavigateInt;
            }

            this.IsLoading = false;
            this.IsLoaded = true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
