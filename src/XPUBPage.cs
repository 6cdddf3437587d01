using System;
using System.Linq;

namespace ValroVan
{
    /// <summary>
    /// A representation of an actual page in the document; not all pages in XPUB are "pages" in the sense that they
    /// can be paginated back and forth; some pages are covers and some are content documents. This is the expected
    /// behavior but it's an important caveat. This class only represents "pages" in the OPF spine.
    /// </summary>
    public class XPUBPage
    {
        /// <summary>
        /// A reference to the HTML file for this page
        /// </summary>
        public string File { get; private set; }

        /// <summary>
        /// The reference ID from the OPF item-ref element
        /// </summary>
        public string OpfItemRef { get; set; }

        /// <summary>
        /// The page ID from the ops:page-id element in the OPF item-ref element
        /// </summary>
        public int PageId { get; set; }

        /// <summary>
        /// The physical location of the page in terms of content pages
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// The title for this page in the TOC (from /OEBPS/toc.xhtml)
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The media overlay / SMIL read aloud file; can be null
        /// </summary>
        public string MediaOverlayFile { get; set; }

        /// <summary>
        /// The CSS media overlay "masking" class
        /// </summary>
        public string MediaOverlayClass { get; set; }

        /// <summary>
        /// File containing background music for this page; can be null
        /// </summary>
        public string SoundtrackFile { get; set; }

        /// <summary>
        /// The width of this page's viewport (used for scaling proportional to device)
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// The height of this page's viewport
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// The thumbnail image used in Thumbnail View; automatically resolve any symlinks
        /// </summary>
        public Xamarin.Forms.ImageSource Thumbnail { get; private set; }

        /// <summary>
        /// Gets or sets the thumbnail URL in cases where resolving the thumbnail is not possible.
        /// </summary>
        public string ThumbnailUrl { get; private set; }

        /// <summary>
        /// Gets or sets the url to the loading image in cases where resolving the image is not possible.
        /// </summary>
        public string LoadingImageUrl { get; private set; }

        /// <summary>
        /// Gets whether the page is loaded and is not null
        /// </summary>
        public bool IsLoaded { get; protected set; }

        /// <summary>
        /// Initializes a new instance of <see cref="XPUBPage"/> using the provided file path and URL.
        /// Immediately resolves the symlinks in thumbnails, and sets up the file path and URL of the 
        /// thumbnail for when image is not loaded or created.
        /// </summary>
        /// <param name="file">Absolute path to the file of the webpage.</param>
        /// <param name="url">Absolute URL to the file of the webpage.</param>
        public XPUBPage(string file, string url)
        {
            // File is assigned before the thumbnail lookup because that lookup resolves relative
            // to this page's folder.
            this.File = file;
            this.Url = url;

            if (!String.IsNullOrWhiteSpace(this.File))
            {
                // Throws FileNotFoundException when neither thumbnail.png nor its .symlink can be
                // resolved, so every page file must have a resolvable thumbnail in its folder or
                // construction fails.
                var symlinkPath = XPUBDocument.ResolveSymlink(System.IO.Path.Combine(FileManager.GetParent(this.File), "thumbnail.png"));
                Thumbnail = FileManager.ReadLocalImage(symlinkPath);
                // Built from the page URL's parent folder, so it is only meaningful when File and
                // Url point at the same page folder.
                ThumbnailUrl = Url.GetParentUrl().CombineUrl("thumbnail.png");
            }
            // Checked separately from File, so a page created with only a URL still gets a loading
            // image but no thumbnail.
            if (!String.IsNullOrWhiteSpace(this.Url))
            {
                LoadingImageUrl = Url.GetParentUrl().CombineUrl("loading.jpg");
            }
        }

        /// <summary>
        /// Used as the display text in lists, so an untitled page 3 shows as "3".
        /// </summary>
        public override string ToString()
        {
            // Falls back to the 1-based page number when the page list or TOC supplied no title.
            return Title ?? Convert.ToString(Number);
        }

        /// <summary>
        /// Private setter: the URL is fixed at construction and also anchors ThumbnailUrl and
        /// LoadingImageUrl.
        /// </summary>
        public string Url
        {
            get;
            private set;
        }
    }
}
