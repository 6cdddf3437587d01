/*
 * Two static openers for published packages that differ only in their bundled resource folder and
 * viewer name. Each one finds pubpackage.json inside the unzipped payload, copies its player
 * resources into a player folder beside that file, and then opens the payload through HtmlViewer.
 */
namespace ValroVan
{
    using System;
    using System.IO;
    using System.Threading.Tasks;

    using Acr.UserDialogs;
    using Rg.Plugins.Popup.Services;

    public static class PubVideoPlayer
    {
        public static async Task<IViewer> OpenViewer(string itemId, string payloadFolder)
        {
            var pubpackageFile = string.Empty;
            if (FileManager.TryGetFileInUnzippedFolder(payloadFolder, "pubpackage.json", out pubpackageFile))
            {
                var packageFolder = Path.GetDirectoryName(pubpackageFile);
                // The player folder goes into the directory that holds pubpackage.json, which need
                // not be payloadFolder itself.
                FileManager.CopyBundleDirectory("PubVideoPlayerResources", Path.Combine(packageFolder, "player"));
            }
            else
            {
                // When pubpackage.json is missing, nothing is copied and no viewer is opened.
                throw new FileNotFoundException("Cannot find pubpackage.json");
            }

            return await HtmlViewer.OpenViewer(itemId, payloadFolder, "PubVideoPlayer");
        }
    }

    public static class PubEmbedPlayer
    {
        public static async Task<IViewer> OpenViewer(string itemId, string payloadFolder)
        {
            var pubpackageFile = string.Empty;
            if (FileManager.TryGetFileInUnzippedFolder(payloadFolder, "pubpackage.json", out pubpackageFile))
            {
                var packageFolder = Path.GetDirectoryName(pubpackageFile);
                // Same copy step as PubVideoPlayer, but from the embed player's resource folder.
                FileManager.CopyBundleDirectory("PubEmbedPlayerResources", Path.Combine(packageFolder, "player"));
            }
            else
            {
                throw new FileNotFoundException("Cannot find pubpackage.json");
            }

            return await HtmlViewer.OpenViewer(itemId, payloadFolder, "PubEmbedPlayer");
        }
    }
}
