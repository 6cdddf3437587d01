// Stand-in for Syncfusion's PDF viewer for Xamarin.Forms: draws nothing, but reads the page count of the document it loads; with no valid licence it shows a licence notice.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.Licensing;
using Syncfusion.XForms.PDFViewer;
using Xamarin.Forms;

namespace Syncfusion.SfPdfViewer.XForms
{
    public enum PageViewMode
    {
        PageByPage
    }

    public class SfPdfViewer : View
    {
        /// <summary>No licence is valid here (see SyncfusionLicenseProvider): every viewer shows the licence notice through the host, then works unlicensed.</summary>
        public SfPdfViewer()
        {
            var refused = SyncfusionLicenseProvider.LicenseKey == null ? "No licence key is registered" : "The licence key registered is not valid";
            StandIn.Host.Ask("alert", "Licence notice", refused + ", so this PDF viewer runs unlicensed.", "OK");
        }

        public static readonly BindableProperty PageNumberProperty = BindableProperty.Create(nameof(PageNumber), typeof(int), typeof(SfPdfViewer), 0, BindingMode.TwoWay);

        public int PageNumber
        {
            get => (int)GetValue(PageNumberProperty);
            set => SetValue(PageNumberProperty, value);
        }

        public int PageCount { get; private set; }

        public PageViewMode PageViewMode { get; set; }

        public bool IsToolbarVisible { get; set; }

        public bool IsTextSelectionEnabled { get; set; }

        public bool IsPasswordViewEnabled { get; set; }

        public bool BookmarkPaneVisible { get; set; }

        public Toolbar Toolbar { get; } = new Toolbar();

        public event EventHandler DocumentLoaded;

        public event EventHandler Tapped;

        public void LoadDocument(Stream stream)
        {
            Loaded(CountPages(stream));
        }

        public async Task LoadDocumentAsync(Stream stream, CancellationTokenSource cancellationTokenSource)
        {
            var pages = await Task.Run(() => CountPages(stream), cancellationTokenSource.Token);
            Loaded(pages);
        }

        public void Unload()
        {
            PageCount = 0;
        }

        /// <summary>What the host calls when the user taps the document.</summary>
        public void SendTapped()
        {
            Tapped?.Invoke(this, EventArgs.Empty);
        }

        void Loaded(int pages)
        {
            PageCount = pages;
            PageNumber = pages > 0 ? 1 : 0;
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Counts the page objects (/Type /Page), also inside compressed object streams.</summary>
        static int CountPages(Stream stream)
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            var pdf = Encoding.Latin1.GetString(bytes.ToArray());
            var text = new StringBuilder(pdf);
            foreach (Match objectStream in Regex.Matches(pdf, @"/ObjStm.*?\bstream\r?\n", RegexOptions.Singleline))
            {
                var start = objectStream.Index + objectStream.Length;
                var end = pdf.IndexOf("endstream", start, StringComparison.Ordinal);
                try
                {
                    using var inflate = new ZLibStream(new MemoryStream(bytes.GetBuffer(), start, end - start), CompressionMode.Decompress);
                    text.Append(new StreamReader(inflate, Encoding.Latin1).ReadToEnd());
                }
                catch (Exception e) when (e is InvalidDataException || e is ArgumentException)
                {
                }
            }
            return Regex.Matches(text.ToString(), @"/Type\s*/Page(?![A-Za-z])").Count;
        }
    }
}

namespace Syncfusion.XForms.PDFViewer
{
    public class Toolbar
    {
        /// <summary>The stand-in draws no toolbar, so there is nothing to show or hide.</summary>
        public void SetToolbarItemVisibility(string toolbarItem, bool visible)
        {
        }
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>The key registered last. None is valid: the stand-in has no licence server to check it with, so it refuses every key.</summary>
        internal static string LicenseKey { get; private set; }

        public static void RegisterLicense(string licenseKey)
        {
            LicenseKey = licenseKey;
        }
    }
}

namespace Syncfusion.SfBusyIndicator.XForms
{
    /// <summary>A busy indicator; no file uses it, it is here so that the namespace files import exists.</summary>
    public class SfBusyIndicator : ContentView
    {
    }
}

namespace Syncfusion.XForms.ProgressBar
{
    /// <summary>A progress bar; no file uses it, it is here so that the namespace files import exists.</summary>
    public class SfLinearProgressBar : ContentView
    {
    }
}
