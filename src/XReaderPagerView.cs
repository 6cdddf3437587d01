/*
 * Abstract base for a paged reader view laid out as an AbsoluteLayout. It holds the document,
 * facing-pages and right-to-left settings as bindable properties, plus command slots that a host
 * assigns and that subclasses fire. It also tracks the current page number, which only subclasses
 * set. The left/right helpers first work out the neighbouring page number from the two layout
 * flags. They then either clamp it and hand that page to GoToPageCommand, or report whether it
 * lies within the document. Subclasses supply display, reload, saving, animation and script
 * execution.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using ValroVan.Views;
using ValroVan.Droid;

namespace ValroVan
{
    public abstract class XReaderPagerView : AbsoluteLayout
    {
        /// <summary>
        /// The propertyChanged callbacks do nothing, so changing any of these three values does not
        /// redraw anything by itself; the new value is only read on the next navigation.
        /// </summary>
        public static readonly BindableProperty DocumentProperty = BindableProperty.Create(
            "Document", typeof(XPUBDocument), typeof(XReaderPagerView), propertyChanged: (bindable, oldValue, newValue) => { });

        public static readonly BindableProperty IsFacingPagesProperty = BindableProperty.Create(
            "IsFacingPages", typeof(bool), typeof(XReaderPagerView), false, propertyChanged: (bindable, oldValue, newValue) => { });

        public static readonly BindableProperty IsRightToLeftProperty = BindableProperty.Create(
            "IsRightToLeft", typeof(bool), typeof(XReaderPagerView), false, propertyChanged: (bindable, oldValue, newValue) => { });

        /// <summary>
        /// The command fields are assigned from outside; each setter below ignores an equal value
        /// and otherwise raises PropertyChanged for binding.
        /// </summary>
        private Command<XPUBPage> _goToPageCommand;

        private Command _goToInitialPageCommand;

        private Command<(double width, double height)> _updateReaderViewSizeCommand;
        private Command _toggleMenuCommand;
        private Command<JsonRpcCall> _handleXPUBMessageCommand;

        /// <summary>
        /// A 1-based page number; the JS subclass treats a value below 1 as meaning that no page is
        /// shown yet.
        /// </summary>
        private int _currentPageNumber;

        public abstract Task GoToPage(int pageNumber);

        public abstract Task Reload();

        public abstract Task SaveUserData();

        public abstract Task TurnPagesAnimated();

        public abstract void ApplyMediaOverlay(bool mediaOverlayIsPlaying, XPUBPage mediaOverlayCurrentPage = null, string mediaOverlayActiveDOMElementId = null);

        public abstract void ExecuteJavascript(string pageUrl, string js);

        public abstract void Dispose();

        /// <summary>
        /// Read-only here; the value arrives through DocumentProperty via binding or SetValue, and
        /// the navigation helpers read Document.Current.Pages without a null check.
        /// </summary>
        public virtual XPUBDocument Document => (XPUBDocument)GetValue(DocumentProperty);

        public virtual bool IsFacingPages => (bool)GetValue(IsFacingPagesProperty);

        public virtual bool IsRightToLeft => (bool)GetValue(IsRightToLeftProperty);

        public Command<XPUBPage> GoToPageCommand
        {
            get { return _goToPageCommand; }
            set
            {
                if (Equals(GoToPageCommand, value)) return;
                _goToPageCommand = value;
                OnPropertyChanged();
            }
        }

        public Command GoToInitialPageCommand
        {
            get { return _goToInitialPageCommand; }
            set
            {
                if (Equals(_goToInitialPageCommand, value)) return;
                _goToInitialPageCommand = value;
                OnPropertyChanged();
            }
        }

        public Command<(double width, double height)> UpdateReaderViewSizeCommand
        {
            get { return _updateReaderViewSizeCommand; }
            set
            {
                if (Equals(UpdateReaderViewSizeCommand, value)) return;
                _updateReaderViewSizeCommand = value;
                OnPropertyChanged();
            }
        }

        public Command ToggleMenuCommand
        {
            get { return _toggleMenuCommand; }
            set
            {
                if (Equals(_toggleMenuCommand, value)) return;
                _toggleMenuCommand = value;
                OnPropertyChanged();
            }
        }

        public Command<JsonRpcCall> HandleXPUBMessageCommand
        {
            get { return _handleXPUBMessageCommand; }
            set
            {
                if (Equals(HandleXPUBMessageCommand, value)) return;
                _handleXPUBMessageCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Subclasses set this only after deciding what to display, and an unchanged value raises
        /// no notification.
        /// </summary>
        public virtual int CurrentPageNumber
        {
            get { return _currentPageNumber; }
            protected set
            {
                if (_currentPageNumber == value) return;
                _currentPageNumber = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the raw target, which may fall outside 1..Count; callers either clamp it or
        /// reject it. Facing, left-to-right: 4 gives 6 and 5 gives 6. Facing, right-to-left: 4
        /// gives 3 and 5 gives 3. Single page: plus or minus 1.
        /// </summary>
        protected virtual int GetPageNumberAtRight()
        {
            int pageNumberAtRight = CurrentPageNumber;
            // Without braces, the first else pairs with the inner IsRightToLeft test and the
            // second else pairs with IsFacingPages, so adding a statement to any branch requires
            // braces.
            if (IsFacingPages)
                if (IsRightToLeft)
                    // Need to turn more than double-page.
                    pageNumberAtRight = CurrentPageNumber % 2 == 0 ? CurrentPageNumber - 1 : CurrentPageNumber - 2;
                else
                    pageNumberAtRight = CurrentPageNumber % 2 == 0 ? CurrentPageNumber + 2 : CurrentPageNumber + 1;
            else if (IsRightToLeft)
                pageNumberAtRight -= 1;
            else
                pageNumberAtRight += 1;
            return pageNumberAtRight;
        }

        /// <summary>
        /// Clamps instead of refusing, so at the edge the command still runs, with the first or
        /// last page. For example, with 10 pages, facing, left-to-right and current page 10, the
        /// target 12 becomes 10.
        /// </summary>
        protected virtual void GoToPageAtRight()
        {
            var pageNumberAtRight = GetPageNumberAtRight();
            
            // Ensure staying within boundary.
            if (pageNumberAtRight < 1)
                pageNumberAtRight = 1;
            if (pageNumberAtRight > Document.Current.Pages.Count)
                pageNumberAtRight = Document.Current.Pages.Count;

            // Pages is indexed from 0, so page number n is element n - 1.
            var pageAtRight = Document.Current.Pages[pageNumberAtRight - 1];
            // If no command is assigned, navigation silently does nothing.
            GoToPageCommand?.Execute(pageAtRight);
        }

        /// <summary>
        /// Same target as GoToPageAtRight, but it answers false instead of clamping; the JS
        /// subclass uses it to decide whether to show the right arrow.
        /// </summary>
        protected virtual bool CanGoToPageAtRight()
        {
            var pageNumberAtRight = GetPageNumberAtRight();
            
            // Ensure staying within boundary.
            if (pageNumberAtRight < 1)
                return false;
            if (pageNumberAtRight > Document.Current.Pages.Count)
                return false;
            return true;
        }

        /// <summary>
        /// Mirror of GetPageNumberAtRight. Facing, left-to-right: 4 gives 3 and 5 gives 3. Facing,
        /// right-to-left: 4 gives 6 and 5 gives 6.
        /// </summary>
        protected virtual int GetPageNumberAtLeft()
        {
            int pageNumberAtLeft = CurrentPageNumber;
            if (IsFacingPages)
                if (IsRightToLeft)
                    pageNumberAtLeft = CurrentPageNumber % 2 == 0 ? CurrentPageNumber + 2 : CurrentPageNumber + 1;
                else
                    // Need to turn more than double-page when left-to-right.
                    pageNumberAtLeft = CurrentPageNumber % 2 == 0 ? CurrentPageNumber - 1 : CurrentPageNumber - 2;
            else if (IsRightToLeft)
                pageNumberAtLeft += 1;
            else
                pageNumberAtLeft -= 1;
            return pageNumberAtLeft;
        }

        /// <summary>
        /// Like GoToPageAtRight: the target is clamped to 1..Count before the command runs.
        /// </summary>
        protected virtual void GoToPageAtLeft()
        {
            var pageNumberAtLeft = GetPageNumberAtLeft();
            
            // Ensure staying within boundary.
            if (pageNumberAtLeft < 1)
                pageNumberAtLeft = 1;
            if (pageNumberAtLeft > Document.Current.Pages.Count)
                pageNumberAtLeft = Document.Current.Pages.Count;

            var pageAtLeft = Document.Current.Pages[pageNumberAtLeft - 1];
            GoToPageCommand?.Execute(pageAtLeft);
        }

        /// <summary>
        /// Returns false when the left target is out of range; it drives visibility of the left
        /// arrow.
        /// </summary>
        protected virtual bool CanGoToPageAtLeft()
        {
            var pageNumberAtLeft = GetPageNumberAtLeft();
            
            // Ensure staying within boundary.
            if (pageNumberAtLeft < 1)
                return false;
            if (pageNumberAtLeft > Document.Current.Pages.Count)
                return false;

            return true;
        }
    }
}
