using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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

        /// <summary>
        /// Opens the guide and waits until its last page is restored: the document's loaded event and the page's
        /// own timer may each start a restore, which sets the page two seconds later.
        /// </summary>
        static (PdfViewerPage page, SfPdfViewer pdf) Open(AppFixture app)
        {
            var main = app.OnMain(() => SynchronizationContext.Current);
            var restores = new RestoresContext(main);
            // Set by the main loop itself: an async method puts back the context it started with.
            StandIn.Host.Post(() => SynchronizationContext.SetSynchronizationContext(restores));
            try
            {
                var page = Reader.Open<PdfViewerPage>(app, "pdf-guide");
                app.WaitUntil(() => page.ViewModel.IsLoaded && restores.Running == 0);
                return (page, page.FindByName<SfPdfViewer>("pdfViewerControl"));
            }
            finally
            {
                StandIn.Host.Post(() => SynchronizationContext.SetSynchronizationContext(main));
            }
        }

        /// <summary>The main thread's context, counting the view model's restores (its async OnPdfDocumentLoaded) still running.</summary>
        sealed class RestoresContext : SynchronizationContext
        {
            readonly SynchronizationContext main;
            int running;

            public RestoresContext(SynchronizationContext main) => this.main = main;

            public int Running => Volatile.Read(ref running);
            public override void Post(SendOrPostCallback d, object state) => main.Post(d, state);
            public override void Send(SendOrPostCallback d, object state) => main.Send(d, state);
            public override void OperationStarted() { if (InRestore()) Interlocked.Increment(ref running); }
            public override void OperationCompleted() { if (InRestore()) Interlocked.Decrement(ref running); }
            public override SynchronizationContext CreateCopy() => this;

            static bool InRestore() => new StackTrace().GetFrames().Any(frame => frame.GetMethod()?.DeclaringType is Type type && (type == typeof(PdfViewerPageViewModel) || type.DeclaringType == typeof(PdfViewerPageViewModel)));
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
        public void ClosingTheGuideWhileItOpensClosesItOnceItIsOpen()
        {
            app.Install("pdf-guide");
            Task close = null;
            app.OnMain(() => { _ = ViewerManager.LaunchViewer("pdf-guide"); close = ViewerManager.CloseViewer(false); });

            app.WaitUntil(() => close.IsCompleted);
            Assert.True(close.IsCompletedSuccessfully);
            Assert.Null(ViewerManager.CurrentViewer);
            Assert.False(app.OnMain(() => Reader.Front() is PdfViewerPage));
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
