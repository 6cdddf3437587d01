/*
 * Opens and closes the book reader. OpenViewer clears popups, makes sure the local web server is
 * initialized and started on the library folder, and builds the payload and reader-resource URLs
 * under that one server. It then initializes an XReaderPage, derives a decryption key when the
 * document carries a DRM salt, enters immersive mode and pushes the page modally. The
 * bundled-payload path serves from the app's payload location instead. CloseViewer pops modals and
 * stops the server, which clears XReaderWebServer.Current, so the next open goes through Init
 * again.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using Xamarin.Forms;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValroVan
{
    public static class XReader
    {
        const string DrmSecretBase64 = "DRM_SECRET_BASE64_PLACEHOLDER";

        /// <summary>
        /// Passed to the web server on both open paths as the extensions it exempts from its
        /// user-agent check.
        /// </summary>
        static List<string> ExtensionsExemptFromMandatoryUserAgentCheck = new List<string>()
        {
            ".png",
            ".jpg",
            ".jpeg",
            ".mp3"
        };

        public static async Task<IViewer> OpenViewer(string itemId, string payloadFolder)
        {
            // Close any open (or debris) popups or modals
            await UIManager.Current.PopAllPopups(true);

            // Copy Epub Reader resources if not already copied
            var xreaderFolder = Path.Combine(FileManager.LibraryFolder, "XReaderResources");

            if (!XReaderWebServer.IsInited)
            {
                XReaderWebServer.Init(xreaderFolder);
            }

            // payloadFolder must lie under LibraryFolder, and the remainder becomes the URL path.
            // For example, LibraryFolder "/lib" and payload "/lib/items/42" give "/items/42",
            // which is appended to the server URL.
            var payloadDirectory = payloadFolder.Substring(FileManager.LibraryFolder.Length);

            var actualUrl = XReaderWebServer.Current.Start(FileManager.LibraryFolder, ExtensionsExemptFromMandatoryUserAgentCheck);

            try
            {
                var payloadUrl = StringUtils.CombineUrl(actualUrl, payloadDirectory);

                // Relative path from bundleRoot to XReaderResources, for url construction
                var readerResourcesContentPath = xreaderFolder.Substring(FileManager.LibraryFolder.Length); // e.g. /XReaderResources
                var resourcePath = StringUtils.CombineUrl(actualUrl, readerResourcesContentPath);

                var viewer = new XReaderPage();

                var inited = await viewer.InitReader(itemId, payloadFolder, payloadUrl, resourcePath);

                if (!inited)
                {
                    throw new Exception("Reader initialization failed");
                }

                // The salt comes from the document loaded by InitReader, so key setup has to
                // follow initialization.
                var drmSalt = viewer.ViewModel.Document.DrmSalt;
                if (!string.IsNullOrEmpty(drmSalt))
                {
                    if (string.IsNullOrEmpty(CatalogManager.RemoteCatalog?.GetLicensingKey()))
                    {
                        throw new Exception("This file is protected by DRM but no DRM was set up for this Shelf");
                    }

                    var licensingKey = CatalogManager.RemoteCatalog.GetLicensingKey();
                    var drmSecret = StringUtils.Base64Decode(DrmSecretBase64);

                    using (var sha256 = SHA256.Create())
                    {
                        // The key is the SHA-256 of the ASCII bytes of the salt, licensing key and
                        // decoded secret joined by fixed separators, giving 32 bytes; the same
                        // inputs always give the same key.
                        var keySource = drmSalt + "_z_" + licensingKey + "_i_" + drmSecret + "_k_";
                        var decryptionKey = sha256.ComputeHash(Encoding.ASCII.GetBytes(keySource));
                        // The server is already running, so SetDecryptionKey both stores the key
                        // and pushes it into the registered module.
                        XReaderWebServer.Current.SetDecryptionKey(decryptionKey);
                    }
                }

                DeviceManager.SetImmersiveMode(true);

                // The push is deferred by 0.1 s on a one-shot timer (returning false stops it), so
                // the viewer is returned before it is on screen.
                Device.StartTimer(TimeSpan.FromSeconds(0.1), () =>
                {
                    UIManager.Current.Navigation.PushModalAsync(viewer);
                    return false;
                });

                return viewer;
            }
            catch
            {
                // Any failure after Start stops the server and clears the orientation override
                // before rethrowing.
                XReaderWebServer.Current?.Stop();
                DeviceManager.ClearTemporarySupportedInterfaceOrientations();
                throw;
            }
        }

        /// <summary>
        /// Always reinitializes the server. Because the resources folder lies under
        /// AppResourcesFolder, Init copies nothing. If InitReader fails, the method returns without
        /// updating the sleep lock or starting the pager.
        /// </summary>
        public static async Task InitViewerForBundledPayload(XReaderPage viewer)
        {
            var innerBookPayloadPath = "BookPayload";

            var bookPayloadFolder = PubPlayer.BookPayloadLocation;
            var decompressedFolder = Path.Combine(bookPayloadFolder, innerBookPayloadPath);

            var xreaderFolder = Path.Combine(FileManager.AppResourcesFolder, "XReaderResources");

            XReaderWebServer.Init(xreaderFolder);

            var actualUrl = XReaderWebServer.Current.Start(bookPayloadFolder, ExtensionsExemptFromMandatoryUserAgentCheck);

            var decompressedUrl = StringUtils.CombineUrl(actualUrl, innerBookPayloadPath);

            // Relative path from bundleRoot to XReaderResources, for url construction
            var readerResourcesContentPath = xreaderFolder.Substring(FileManager.AppResourcesFolder.Length); // e.g. /XReaderResources
            var resourcePath = StringUtils.CombineUrl(actualUrl, readerResourcesContentPath);

            var inited = await viewer.InitReader(itemId: innerBookPayloadPath,
                                                 xpubPayloadPath: decompressedFolder,
                                                 xpubPayloadUrl: decompressedUrl,
                                                 resourcesUrl: resourcePath);

            if (!inited)
            {
                return;
            }

            App.UpdateSleepLockStatus();
            viewer.InitPager();
        }

        /// <summary>
        /// Pops modals until an XReaderPage has been popped, so any modals above it are closed too.
        /// If none is found, it keeps popping until the stack is empty.
        /// </summary>
        public static async Task CloseViewer(IViewer viewer)
        {
            bool closedViewerModal = false;
            var uiNavigation = UIManager.Current.Navigation;
            // The flag is set before popping, so the XReaderPage itself is popped and the loop
            // ends right after it.
            do
            {
                var topModal = uiNavigation.ModalStack.LastOrDefault();

                if (topModal == null)
                {
                    break;
                }

                if (topModal is XReaderPage)
                {
                    closedViewerModal = true;
                }

                await UIManager.Current.Navigation.PopModalAsync(true);

            } while (!closedViewerModal);
        
            // Stop clears Current, so the next OpenViewer calls Init again and picks a port anew.
            XReaderWebServer.Current?.Stop();

            ViewerManager.OnViewerClosed(viewer);
        }
    }
}
