/*
 * Handles the system broadcast sent when a DownloadManager download ends. It looks up the download
 * by id, finds the matching FileBackgroundDownloader in its static list, and on success moves the
 * file from the Downloading folder into FileManager.DownloadsFolder. That downloader is then told
 * the result through SetCompleted. A download with no matching downloader is still moved, but no
 * events are raised.
 */
namespace ValroVan.Droid
{
    using System.IO;
    using System.Linq;
    using Android.Content;
    using Android.Database;
    using Android.Net;
    using Java.IO;
    using File = System.IO.File;

    [BroadcastReceiver(Enabled = true, Exported = false)]
    public class DownloadCompletedBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                // While MainApplication.isRunning is false the broadcast is dropped;
                // GetInterruptedDownloads moves such files later.
                if (!MainApplication.isRunning)
                    return;

                // A missing extra gives -1; if no row matches the id, MoveToFirst fails and
                // nothing happens.
                var downloadId = intent.GetLongExtra(Android.App.DownloadManager.ExtraDownloadId, -1L);
                var downloadManager = Android.App.DownloadManager.FromContext(context);
                var query = new Android.App.DownloadManager.Query();
                query.SetFilterById(downloadId);
                using var c = downloadManager.InvokeQuery(query);
                if (!c.MoveToFirst())
                    return;
                var downloader = FileBackgroundDownloader.Downloaders.FirstOrDefault(d => d.DownloadId == downloadId);
                var status = c.GetInt(c.GetColumnIndex("status"));

                // 8 is a success
                if (status != (int)Android.App.DownloadStatus.Successful)
                {
                    downloader?.SetCompleted(false);
                    return;
                }

                try
                {
                    var sourcePath = Uri.Parse(c.GetString(c.GetColumnIndex("local_uri"))).Path;

                    // For security reasons, only allow moving/deleting/uploading files which are stored in the Downloading folder
                    if (!Path.GetDirectoryName(sourcePath).Equals(FileBackgroundDownloader.DownloadingFolderPath))
                        return;

                    var destPath = Path.Combine(FileManager.DownloadsFolder, Path.GetFileName(sourcePath));

                    // An existing file with the same name in the downloads folder is replaced.
                    if (FileManager.FileExists(destPath))
                        FileManager.DeleteFile(destPath);

                    FileManager.MoveFile(sourcePath, destPath);
                    downloader?.SetCompleted(true);
                }
                catch (System.Exception e)
                {
                    // A failed move reports failure to the waiting downloader.
                    downloader?.SetCompleted(false);
                    return;
                }
            }
            catch (System.Exception e)
            {
            }
        }
    }
}
