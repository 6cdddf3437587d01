// Stand-in for Unosquare.Labs.EmbedIO.Modules: file serving with byte ranges, static files from a folder, and the session module.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO.Constants;

namespace Unosquare.Labs.EmbedIO.Modules
{
    /// <summary>
    /// Base of the modules that answer with file contents.
    /// </summary>
    public abstract class FileModuleBase : WebModuleBase
    {
        static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".xhtml", "application/xhtml+xml" },
            { ".css", "text/css" },
            { ".js", "application/javascript" },
            { ".json", "application/json" },
            { ".xml", "application/xml" },
            { ".opf", "application/oebps-package+xml" },
            { ".ncx", "application/x-dtbncx+xml" },
            { ".txt", "text/plain" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" },
            { ".webp", "image/webp" },
            { ".mp3", "audio/mpeg" },
            { ".m4a", "audio/mp4" },
            { ".mp4", "video/mp4" },
            { ".pdf", "application/pdf" },
            { ".epub", "application/epub+zip" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" },
            { ".otf", "font/otf" },
        };

        public bool UseGzip { get; set; }

        /// <summary>
        /// Sets the content type for the file extension (".html"), Last-Modified and Accept-Ranges.
        /// </summary>
        protected void SetGeneralHeaders(HttpListenerResponse response, string utcFileDateString, string fileExtension)
        {
            string mimeType;
            response.ContentType = MimeTypes.TryGetValue(fileExtension, out mimeType) ? mimeType : "application/octet-stream";
            response.AddHeader("Last-Modified", utcFileDateString);
            response.AddHeader("Accept-Ranges", "bytes");
        }

        /// <summary>
        /// Writes the stream to the response. A "bytes=first-last", "bytes=first-" or "bytes=-suffix"
        /// range gets 206 with Content-Range, one past the end 416; a range is never compressed.
        /// </summary>
        protected async Task WriteFileAsync(string partialHeader, HttpListenerResponse response, Stream buffer, CancellationToken ct, bool useGzip)
        {
            long length = buffer.Length;
            long start = 0;
            long end = length - 1;
            if (partialHeader != null && partialHeader.StartsWith("bytes="))
            {
                string[] range = partialHeader.Substring(6).Split(',')[0].Split('-');
                long first = 0;
                long last = 0;
                bool hasFirst = long.TryParse(range[0], out first);
                bool hasLast = range.Length == 2 && long.TryParse(range[1], out last);
                if (hasFirst || hasLast)
                {
                    start = hasFirst ? first : Math.Max(0, length - last);
                    end = hasFirst && hasLast ? Math.Min(end, last) : end;
                    if (start > end)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + length);
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", start, end, length));
                    useGzip = false;
                }
            }

            buffer.Position = start;
            if (useGzip)
            {
                response.AddHeader("Content-Encoding", "gzip");
                using (var gzip = new GZipStream(response.OutputStream, CompressionMode.Compress, true))
                {
                    await buffer.CopyToAsync(gzip, 81920, ct).ConfigureAwait(false);
                }
                return;
            }

            long count = end - start + 1;
            response.ContentLength64 = count;
            var chunk = new byte[81920];
            while (count > 0)
            {
                int read = await buffer.ReadAsync(chunk, 0, (int)Math.Min(chunk.Length, count), ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                await response.OutputStream.WriteAsync(chunk, 0, read, ct).ConfigureAwait(false);
                count -= read;
            }
        }
    }

    /// <summary>
    /// Serves the files under a folder ("/" is index.html); a path outside it or a missing file is
    /// left to the next module. With UseRamCache, file contents are kept in memory once read.
    /// </summary>
    public class StaticFilesModule : FileModuleBase
    {
        readonly string rootPath;
        readonly ConcurrentDictionary<string, byte[]> ramCache = new ConcurrentDictionary<string, byte[]>();

        public StaticFilesModule(string fileSystemPath)
        {
            rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fileSystemPath)) + Path.DirectorySeparatorChar;
            AddHandler("*", HttpVerbs.Get, (context, ct) => HandleGet(context, ct, true));
            AddHandler("*", HttpVerbs.Head, (context, ct) => HandleGet(context, ct, false));
        }

        public override string Name => "Static Files Module";

        public bool UseRamCache { get; set; }

        public void ClearRamCache()
        {
            ramCache.Clear();
        }

        async Task<bool> HandleGet(IHttpContext context, CancellationToken ct, bool sendBuffer)
        {
            string path = context.RequestPathCaseSensitive().TrimStart('/');
            string localPath = Path.GetFullPath(Path.Combine(rootPath, path == "" ? "index.html" : path));
            if (!localPath.StartsWith(rootPath, StringComparison.Ordinal) || !File.Exists(localPath))
            {
                return false;
            }

            SetGeneralHeaders(context.Response, File.GetLastWriteTimeUtc(localPath).ToString("R"), Path.GetExtension(localPath));
            if (!sendBuffer)
            {
                return true;
            }

            bool useGzip = UseGzip && (context.RequestHeader("Accept-Encoding") ?? "").Contains("gzip");
            using (Stream buffer = UseRamCache ? new MemoryStream(ramCache.GetOrAdd(localPath, File.ReadAllBytes)) : File.OpenRead(localPath))
            {
                await WriteFileAsync(context.RequestHeader("Range"), context.Response, buffer, ct, useGzip).ConfigureAwait(false);
            }
            return true;
        }
    }

    /// <summary>
    /// Registered first by the app's server; it handles no request itself, so each request passes
    /// on to the next module.
    /// </summary>
    public class LocalSessionModule : WebModuleBase
    {
        public override string Name => "Local Session Module";
    }
}
