/*
 * Starts Android DownloadManager downloads into a private Downloading folder and polls their
 * progress every half second. Each started or recovered instance goes into the static Downloaders
 * list, which DownloadCompletedBroadcastReceiver searches by DownloadId to move the finished file
 * into FileManager.DownloadsFolder and call SetCompleted. GetInterruptedDownloads reattaches to
 * downloads still active after a restart and moves leftover files that have none. Progress events
 * come from the timer; completion and error events come from SetCompleted.
 */
namespace ValroVan.Droid
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Android.Content;
    using Android.Database;
    using Android.OS;
    using Java.IO;
    using Xamarin.Forms;
    using File = System.IO.File;
    using static System.Linq.Enumerable;

    public class FileBackgroundDownloader : IFileBackgroundDownloader, DownloadManager.INativeHelper
    {
        /// <summary>
        /// Shared with the broadcast receiver; an instance must be added here for its events to
        /// fire on completion.
        /// </summary>
        public static readonly List<FileBackgroundDownloader> Downloaders = new List<FileBackgroundDownloader>();

        public event EventHandler<FileOperationProgress>? DownloadProgressChanged;
        public event EventHandler? DownloadCompleted;
        public event EventHandler<string>? DownloadError;

        public string Url { get; private set; } = "";
        public string? Destination { get; private set; }
        public long DownloadId { get; private set; }
        /// <summary>
        /// BytesTotal starts at the expected size and is replaced once DownloadManager reports a
        /// real total.
        /// </summary>
        private FileOperationProgress Progress;
        /// <summary>
        /// Set by SetCompleted; the progress timer stops on its next tick.
        /// </summary>
        private bool IsCompleted = false;

        public FileBackgroundDownloader()
        {
        }

        internal static string DownloadingFolderPath
        {
            get
            {
                // Each read builds the path and creates the folder, so callers need not create it;
                // the receiver compares directory names against this exact string.
                var path = Path.Combine(MainApplication.AppContext.GetExternalFilesDir(Android.OS.Environment.DataDirectory.AbsolutePath).AbsolutePath, "Downloading");
                FileManager.CreateDirectory(path);
                return path;
            }
        }

        private static Android.App.DownloadManager DownloadManager => (Android.App.DownloadManager)MainApplication.AppContext.GetSystemService(Context.DownloadService)!;

        /// <summary>
        /// For each file left in the Downloading folder, an active download writing to that file
        /// gets a new downloader with a running timer. With no active download, the file is moved
        /// to the downloads folder as finished. completedDownloads then lists the whole downloads
        /// folder, including files just moved.
        /// </summary>
        public static void GetInterruptedDownloads(out System.Collections.Generic.IEnumerable<string> completedDownloads, out System.Collections.Generic.IEnumerable<IFileBackgroundDownloader> orphanedDownloads)
        {
            var orphaned = new System.Collections.Generic.List<IFileBackgroundDownloader>();
            foreach (var file in FileManager.EnumerateFiles(DownloadingFolderPath))
            {
                // Check if the downloading file has a matching download, this should always be true
                try
                {
                    var hasDownload = false;

                    // Query the download status of the matching download
                    var query = new Android.App.DownloadManager.Query();
                    // The statuses are OR-ed flags, so one query returns every pending, running or
                    // paused download.
                    query.SetFilterByStatus(Android.App.DownloadStatus.Pending | Android.App.DownloadStatus.Running | Android.App.DownloadStatus.Paused);
                    using (var c = DownloadManager.InvokeQuery(query))
                    {
                        while (c is object && c.MoveToNext())
                        {
                            var localFileName = c.GetString(c.GetColumnIndex("local_filename"));
                            // Matches only if the column holds the same full path form that
                            // EnumerateFiles returned.
                            if (localFileName.Equals(file))
                            {
                                // The download is already in progress, resume listening for the broadcast
                                hasDownload = true;

                                // The rebuilt downloader has an empty Url and default Progress, so
                                // its total stays unset until DownloadManager reports one.
                                var downloader = new FileBackgroundDownloader();
                                downloader.DownloadId = c.GetLong(c.GetColumnIndex(Android.App.DownloadManager.ColumnId));
                                downloader.Destination = Path.Combine(FileManager.DownloadsFolder, Path.GetFileName(c.GetString(c.GetColumnIndex("local_filename"))));
                                FileBackgroundDownloader.Downloaders.Add(downloader);
                                orphaned.Add(downloader);
                                downloader.StartProgressUpdateTimer();
                                // Stops at the first download writing to this file.
                                break;
                            }
                        }
                    }

                    if (!hasDownload)
                    {
                        // Move the file if the broadcast fails for some reason.
                        var destPath = Path.Combine(FileManager.DownloadsFolder, Path.GetFileName(file));
                        // A file of the same name already in the downloads folder is replaced.
                        if (FileManager.FileExists(destPath))
                            FileManager.DeleteFile(destPath);
                        FileManager.MoveFile(file, destPath);
                    }
                }
                catch (System.Exception e)
                {
                }
            }

            orphanedDownloads = orphaned;
            completedDownloads = FileManager.EnumerateFiles(FileManager.DownloadsFolder);
        }

        /// <summary>
        /// Forwards the interface call to the static method.
        /// </summary>
        void DownloadManager.INativeHelper.GetInterruptedDownloads(out System.Collections.Generic.IEnumerable<string> completedDownloads, out System.Collections.Generic.IEnumerable<IFileBackgroundDownloader> orphanedDownloads) =>
            GetInterruptedDownloads(out completedDownloads, out orphanedDownloads);

        /// <summary>
        /// Downloads a file with a background thread
        /// </summary>
        /// <param name="url">Url of the file to download</param>
        /// <param name="destinationFileName">File location after download</param>
        public void DownloadFileAsync(string title, string url, string destinationFileName, long expectedDownloadSize = 1L)
        {
            // Empty arguments return silently: nothing is added to Downloaders and no event is
            // raised.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(destinationFileName)) return;

            // Sets up the download
            try
            {
                // Destination is the final location; the request itself writes into
                // DownloadingFolderPath and the receiver moves the file later.
                Destination = Path.Combine(FileManager.DownloadsFolder, destinationFileName);

                Progress.BytesDone = 0L;
                // With the default of 1, progress has a nonzero total until the server size is
                // known.
                Progress.BytesTotal = expectedDownloadSize;

                var downloadManager = DownloadManager;
                var request = new Android.App.DownloadManager.Request(Android.Net.Uri.Parse(url));
                request.SetTitle(title);

                // Hidden from the system downloads list, while a notification still shows.
                request.SetVisibleInDownloadsUi(false);
                request.SetNotificationVisibility(Android.App.DownloadVisibility.Visible);

                var destination = Path.Combine(DownloadingFolderPath, destinationFileName);

                // Removes a stale file of the same name so the new download writes to the exact
                // path the receiver expects.
                if (FileManager.FileExists(destination))
                    FileManager.DeleteFile(destination);

                request.SetDestinationUri(Android.Net.Uri.FromFile(new Java.IO.File(destination)));
                // The id returned here is how the receiver and the timer find this download.
                DownloadId = downloadManager.Enqueue(request);
            }
            catch (System.Exception e)
            {
                // After a failure, execution still reaches the list and the timer; the timer's
                // first tick sees IsCompleted and stops.
                SetCompleted(false);
            }

            Downloaders.Add(this);
            StartProgressUpdateTimer();
        }

        /// <summary>
        /// Cancels download
        /// </summary>
        public void CancelAsync()
        {
            try
            {
                // Nothing here calls SetCompleted; the timer stops once the query for this id
                // finds no row.
                DownloadManager.Remove(DownloadId);
            }
            catch (System.Exception e)
            {
            }
        }

        private void StartProgressUpdateTimer()
        {
            // Returning true repeats the callback every 0.5 s; returning false stops it.
            Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
            {
                try
                {
                    if (IsCompleted)
                        return false;

                    var query = new Android.App.DownloadManager.Query().SetFilterById(DownloadId);
                    using var c = DownloadManager.InvokeQuery(query);

                    // No row means the download was removed, so polling ends.
                    if (!c.MoveToFirst())
                        return false;

                    Progress.BytesDone = c.GetLong(c.GetColumnIndex(Android.App.DownloadManager.ColumnBytesDownloadedSoFar));

                    var totalSize = c.GetLong(c.GetColumnIndex(Android.App.DownloadManager.ColumnTotalSizeBytes));
                    // A total of zero or less means the size is not known yet; the last known
                    // total is kept.
                    if (totalSize > 0)
                        Progress.BytesTotal = totalSize;

                    if (DownloadProgressChanged != null)
                        DownloadProgressChanged.Invoke(this, Progress);
                }
                catch (System.Exception e)
                {
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Called by the receiver or by a failed setup in DownloadFileAsync. On success BytesDone
        /// is raised to BytesTotal, e.g. 4800 of 5000 becomes 5000, so the last progress event
        /// reads complete before DownloadCompleted.
        /// </summary>
        internal void SetCompleted(bool success)
        {
            IsCompleted = true;
            if (success)
            {
                Progress.BytesDone = Progress.BytesTotal;
                DownloadProgressChanged?.Invoke(this, Progress);
                DownloadCompleted?.Invoke(this, null);
            }
            else
            {
                DownloadError?.Invoke(this, "Download error");
            }
        }
    }
}
