// Stand-in for Android.App.DownloadManager: downloads over HTTP for real, answers queries with cursors, broadcasts ActionDownloadComplete, and, like Android's download service, goes on with unfinished downloads in the app's next process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Database;

namespace Android.App
{
    [Flags]
    public enum DownloadStatus { Pending = 1, Running = 2, Paused = 4, Successful = 8, Failed = 16 }

    public enum DownloadVisibility { Visible = 0 }

    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";
        public const string ColumnId = "_id";
        public const string ColumnBytesDownloadedSoFar = "bytes_so_far";
        public const string ColumnTotalSizeBytes = "total_size";

        static readonly string[] columns = { ColumnId, "title", "uri", "status", "reason", "local_uri", "local_filename", ColumnBytesDownloadedSoFar, ColumnTotalSizeBytes };
        static readonly HttpClient http = new HttpClient();

        readonly Dictionary<long, Download> downloads = new Dictionary<long, Download>();
        long lastId;

        // Android's download service runs apart from the app's process; here the downloads not
        // yet finished are kept in a file under the app's data folder, and the service of the
        // app's next process starts them again under the same ids.
        static string UnfinishedFile => Path.Combine(StandIn.Host.DataDirectory, "downloads.json");

        public DownloadManager()
        {
            if (!File.Exists(UnfinishedFile)) return;
            foreach (var d in JsonSerializer.Deserialize<List<string[]>>(File.ReadAllText(UnfinishedFile)))
            {
                var request = new Request(Android.Net.Uri.Parse(d[1])).SetTitle(d[2]).SetDestinationUri(Android.Net.Uri.Parse(d[3]));
                lastId = Math.Max(lastId, long.Parse(d[0]));
                Start(new Download { Id = long.Parse(d[0]), Request = request });
            }
        }

        public static DownloadManager FromContext(Context context) => (DownloadManager)context.GetSystemService(Context.DownloadService);

        public long Enqueue(Request request)
        {
            var download = new Download { Id = Interlocked.Increment(ref lastId), Request = request };
            Start(download);
            return download.Id;
        }

        void Start(Download download)
        {
            lock (downloads) downloads[download.Id] = download;
            SaveUnfinished();
            Task.Run(() => Run(download));
        }

        void SaveUnfinished()
        {
            lock (downloads)
            {
                var unfinished = downloads.Values.Where(d => d.Status == DownloadStatus.Pending || d.Status == DownloadStatus.Running);
                File.WriteAllText(UnfinishedFile, JsonSerializer.Serialize(unfinished.Select(d => new[] { d.Id.ToString(), d.Request.Uri.ToString(), d.Request.Title, d.Request.Destination.ToString() })));
            }
        }

        async Task Run(Download download)
        {
            var path = download.Request.Destination.Path;
            try
            {
                using var response = await http.GetAsync(download.Request.Uri.ToString(), HttpCompletionOption.ResponseHeadersRead, download.Cancel.Token);
                download.Reason = (int)response.StatusCode;
                response.EnsureSuccessStatusCode();
                download.Total = response.Content.Headers.ContentLength ?? -1;
                download.Status = DownloadStatus.Running;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var input = await response.Content.ReadAsStreamAsync(download.Cancel.Token))
                using (var output = File.Create(path))
                {
                    var buffer = new byte[81920];
                    int n;
                    while ((n = await input.ReadAsync(buffer, download.Cancel.Token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, n), download.Cancel.Token);
                        download.Done += n;
                    }
                }
                download.Status = DownloadStatus.Successful;
            }
            catch (Exception) when (download.Cancel.IsCancellationRequested)
            {
                File.Delete(path);
                SaveUnfinished();
                return;
            }
            catch (Exception)
            {
                download.Status = DownloadStatus.Failed;
            }
            SaveUnfinished();
            Application.Context.SendBroadcast(new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, download.Id));
        }

        /// <summary>Stops and forgets the downloads, deleting what they wrote.</summary>
        public int Remove(params long[] ids)
        {
            int removed = 0;
            foreach (var id in ids)
            {
                Download download;
                lock (downloads)
                {
                    if (!downloads.Remove(id, out download)) continue;
                }
                removed++;
                if (download.Status == DownloadStatus.Pending || download.Status == DownloadStatus.Running)
                    download.Cancel.Cancel();
                else
                    File.Delete(download.Request.Destination.Path);
            }
            return removed;
        }

        public ICursor InvokeQuery(Query query)
        {
            var cursor = new MatrixCursor(columns);
            lock (downloads)
            {
                foreach (var d in downloads.Values.Where(query.Matches))
                {
                    var destination = d.Request.Destination;
                    cursor.AddRow(new object[] { d.Id, d.Request.Title, d.Request.Uri.ToString(), (int)d.Status, d.Reason, destination.ToString(), destination.Path, d.Done, d.Total });
                }
            }
            return cursor;
        }

        internal sealed class Download
        {
            public long Id;
            public Request Request;
            public volatile DownloadStatus Status = DownloadStatus.Pending;
            public int Reason;
            public long Done;
            public long Total = -1;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        }

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri) { Uri = uri; }
            internal Android.Net.Uri Uri { get; }
            internal Android.Net.Uri Destination { get; private set; }
            internal string Title { get; private set; }

            public Request SetTitle(string title) { Title = title; return this; }
            public Request SetVisibleInDownloadsUi(bool isVisible) => this;
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetDestinationUri(Android.Net.Uri uri) { Destination = uri; return this; }
        }

        public class Query : Java.Lang.Object
        {
            long[] ids;
            DownloadStatus? status;

            public Query SetFilterById(params long[] ids) { this.ids = ids; return this; }
            public Query SetFilterByStatus(DownloadStatus flags) { status = flags; return this; }

            internal bool Matches(Download d) => (ids == null || ids.Contains(d.Id)) && (status == null || (status.Value & d.Status) != 0);
        }
    }
}
