using System.Linq;
using Syncfusion.SfPdfViewer.XForms;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class PdfTests
    {
        readonly AppFixture app;

        public PdfTests(AppFixture app) => this.app = app;

        static (PdfViewerPage page, SfPdfViewer pdf) Open(AppFixture app)
        {
            var page = Reader.Open<PdfViewerPage>(app, "pdf-guide");
            app.WaitUntil(() => page.ViewModel.IsLoaded);
            return (page, page.FindByName<SfPdfViewer>("pdfViewerControl"));
        }

        /// <summary>A tap on the document shows the toolbar, when hidden; its close button closes the viewer.</summary>
        static void Close(AppFixture app, PdfViewerPage page, SfPdfViewer pdf)
        {
            var toolbar = page.FindByName<StackLayout>("toolbarView");
            if (!app.OnMain(() => toolbar.IsVisible))
                app.OnMain(() => pdf.SendTapped());
            app.WaitUntil(() => toolbar.IsVisible);
            Reader.Tap(app, page.FindByName<ImageButton>("CloseReaderBtn"));
            app.WaitUntil(() => !(Reader.Front() is PdfViewerPage) && ViewerManager.CurrentViewer == null);
        }

        [Fact]
        public void ActionButtonOpensTheGuideWhosePageComesBack()
        {
            int start = app.Screen.Length;
            var (page, pdf) = Open(app);
            Assert.Contains("[alert] Licence notice: The licence key registered is not valid, so this PDF viewer runs unlicensed. {OK}", app.Screen.Skip(start));
            var vm = page.ViewModel;
            Assert.Equal(2, app.OnMain(() => vm.PagesCount));
            Assert.False(app.OnMain(() => vm.IsLoading));
            Assert.Equal(1, app.OnMain(() => pdf.Opacity));

            int other = 3 - app.OnMain(() => pdf.PageNumber);
            app.OnMain(() => pdf.PageNumber = other);
            Assert.Equal(other, app.OnMain(() => vm.CurrentPageNumber));
            Close(app, page, pdf);

            (page, pdf) = Open(app);
            Assert.Equal(other, app.OnMain(() => pdf.PageNumber));
            Close(app, page, pdf);
        }

        [Fact]
        public void TapShowsTheToolbarWhoseContentsButtonTogglesTheOutline()
        {
            var (page, pdf) = Open(app);
            var toolbar = page.FindByName<StackLayout>("toolbarView");
            Assert.False(app.OnMain(() => toolbar.IsVisible));
            app.OnMain(() => pdf.SendTapped());
            Assert.True(app.OnMain(() => toolbar.IsVisible));

            var contents = page.FindByName<ImageButton>("TocBtn");
            Assert.True(app.OnMain(() => contents.IsVisible));
            Reader.Tap(app, contents);
            app.WaitUntil(() => pdf.BookmarkPaneVisible);
            Reader.Tap(app, contents);
            app.WaitUntil(() => !pdf.BookmarkPaneVisible);

            app.OnMain(() => pdf.SendTapped());
            Assert.False(app.OnMain(() => toolbar.IsVisible));
            Close(app, page, pdf);
        }
    }
}
