/*
 * Embedded EmbedIO module that serves GET and HEAD requests for reader content. It maps URL paths
 * either to bundled Android assets under XReaderResources or to files under a root directory, and
 * answers 404 for paths that resolve outside them. A request must carry a user agent containing a
 * per-process hashed token unless the file's extension is exempt. When a decryption key is set and
 * a sidecar .iv file exists, the file is decrypted with AES-CBC into memory before it is sent.
 * Decrypted .mp4 files go into a shared static cache, guarded by a lock and trimmed by recency, so
 * later requests for them skip decryption.
 */
using System;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Modules;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Unosquare.Labs.EmbedIO.Constants;
using System.Globalization;
using Plugin.CurrentActivity;
using PCLCrypto;
using Syncfusion.XForms.PDFViewer;
using Java.Security.Spec;
using Javax.Crypto.Spec;
using Javax.Crypto;
using Javax.Crypto.Interfaces;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Android.Content.Res;
using Java.IO;
using CipherMode = Javax.Crypto.CipherMode;
using Cipher = Javax.Crypto.Cipher;
using MemoryStream = System.IO.MemoryStream;

namespace ValroVan
{
    public class XReaderWebServerModule : FileModuleBase
    {
        /// <summary>
        /// Base folder for every request path that is not under XReaderResources.
        /// </summary>
        string RootDirectory;

        /// <summary>
        /// Decrypted file contents keyed by resolved local path. They are shared by all module
        /// instances, and this class reads or changes them only under CachedRequestsLock.
        /// </summary>
        public static Dictionary<string, CachedRequest> CachedRequests { get; set; } = new Dictionary<string, CachedRequest>();

        private static readonly object CachedRequestsLock = new object();

        /// <summary>
        /// AES key for files that have a .iv sidecar; when it is null, files are served as stored.
        /// Outside code can set it but not read it.
        /// </summary>
        public byte[] DecryptionKey {private get; set; }

        /// <summary>
        /// File-name endings that may be served without the mandatory user agent, matched with
        /// EndsWith against the local path; null means there are no exemptions.
        /// </summary>
        public List<string> ExtensionsExemptFromMandatoryUserAgentCheck { get; set; }

        static string _mandatoryUserAgent;
        /// <summary>
        /// Computed once per process and then memoized. Because the salt is a fresh GUID, the value
        /// differs on every launch, so any client must obtain it from this property.
        /// </summary>
        public static string MandatoryUserAgent
        {
            get
            {
                if (!String.IsNullOrEmpty(_mandatoryUserAgent)) return _mandatoryUserAgent;

                string source = "P=LACEHOLDERKEYSOURCEVALUEXXXX";
                string shk = source.Substring(0, 1) + source.Substring(12, 1) + source.Substring(20, 1) + source.Substring(22, 1) + source.Substring(25, 1) + source.Substring(2, 1) + source.Substring(5, 1) + source.Substring(3, 1) + source.Substring(29, 1) + source.Substring(7, 1) + source.Substring(28, 1) + source.Substring(21, 1) + source.Substring(27, 1) + source.Substring(29, 1) + source.Substring(20, 1) + source.Substring(23, 1) + source.Substring(11, 1) + source.Substring(22, 1) + source.Substring(11, 1) + source.Substring(9, 1) + source.Substring(5, 1) + source.Substring(8, 1) + source.Substring(10, 1) + source.Substring(23, 1) + source.Substring(24, 1) + source.Substring(7, 1) + source.Substring(28, 1) + source.Substring(14, 1) + source.Substring(4, 1) + source.Substring(15, 1) + source.Substring(20, 1) + source.Substring(4, 1) + source.Substring(19, 1) + source.Substring(6, 1) + source.Substring(26, 1) + source.Substring(24, 1) + source.Substring(18, 1) + source.Substring(12, 1) + source.Substring(13, 1) + source.Substring(17, 1) + source.Substring(23, 1) + source.Substring(7, 1) + source.Substring(16, 1) + source.Substring(1, 1);
                shk = StringUtils.Base64Decode(shk);
                SHA256 sha256Hash = SHA256.Create();
                string salt = Guid.NewGuid().ToString();
                // The hash input joins the random salt, the configured shelf id and the decoded
                // key with fixed separators; the SHA-256 digest is appended as hex to a fixed
                // prefix.
                string passwordToHash = salt + "_z_" + App.Config.Shelf.Id + "_i_" + shk + "_k_";
                byte[] hashed = sha256Hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(passwordToHash));
                _mandatoryUserAgent = "ValroVan/XReaderWebView/" + StringUtils.ToHexString(hashed);
                return _mandatoryUserAgent;
            }
        }

        public XReaderWebServerModule(string servingFromDirectory) 
        {
            RootDirectory = servingFromDirectory;

            UseGzip = false;
            // Both verbs share HandleGet; HEAD passes sendBuffer false, which skips the ranged
            // write near the end of HandleGet.
            AddHandler("*", HttpVerbs.Get, (context, ct) => HandleGet(context, ct));
            AddHandler("*", HttpVerbs.Head, (context, ct) => HandleGet(context, ct, false));
        }

        public override string Name => "XReaderWebServerModule";

        /// <summary>
        /// Maps a request path to a local path, or to null if it escapes its base folder. "/"
        /// becomes index.html; "/XReaderResources/app.js" becomes
        /// "/android_asset/XReaderResources/app.js"; any other path is joined to RootDirectory.
        /// </summary>
        string GetLocalPath(string path)
        {
            path = path == "/" ? "index.html" : path;
            // The leading slash is removed first because Path.Combine treats a rooted second
            // argument as absolute and would discard the base folder.
            path = path.StartsWith("/") ? path.Substring(1) : path;

            if (path.StartsWith("XReaderResources"))
            {
                path = Path.Combine("/android_asset/", path);
                return IsWithinDirectory("/android_asset/", path) ? path : null;
            }

            path = Path.Combine(RootDirectory, path);
            return IsWithinDirectory(RootDirectory, path) ? path : null;
        }

        /// <summary>
        /// Normalizes both paths with GetFullPath, which resolves ".." segments. The separator
        /// appended to the base keeps a sibling such as "/data/root2" from passing as inside
        /// "/data/root". An empty base means the current directory.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true once the request has been answered, including with 401 or 404. It returns
        /// false only when no stream could be opened, which marks the request as unhandled.
        /// </summary>
        async Task<bool> HandleGet(IHttpContext context, CancellationToken ct, bool sendBuffer = true)
        {
            // Disposed in the finally block, whichever branch produced it.
            Stream buffer = null;
            string localPath = null;

            try
            {
                localPath = GetLocalPath(context.RequestPathCaseSensitive());
                if (localPath == null)
                {
                    // Paths outside the allowed folders get a 404 with an empty content type.
                    context.Response.ContentType = String.Empty;
                    context.Response.StatusCode = 404;
                    return true;
                }

                //MAND USER AGENT MANDATORY CHECK
                if (context.Request.UserAgent == null || context.Request.UserAgent.IndexOf(MandatoryUserAgent) < 0)
                {
                    // An exempt extension lets the request through without the token. With a null
                    // exemption list, FirstOrDefault is not called and the comparison with null is
                    // true, so the request gets 401.
                    if (ExtensionsExemptFromMandatoryUserAgentCheck?.FirstOrDefault((ext) =>
                    {
                        return localPath.EndsWith(ext);
                    }) == null)
                    {
                        context.Response.ContentType = String.Empty;
                        context.Response.StatusCode = 401;
                        return true;
                    }
                }

                //let's get the file
                try
                {
                    // The resolved path is used as the cache key and for reading the file, finding
                    // the .iv sidecar and choosing the content type.
                    localPath = XPUBDocument.ResolveSymlink(localPath, true);
                    CachedRequest cachedReq;
                    lock (CachedRequestsLock) CachedRequests.TryGetValue(localPath, out cachedReq);
                    if (cachedReq != null)
                    {
                        CachedRequest req = cachedReq;
                        // Touching LatestRequest moves this entry toward the front of the eviction
                        // order, so a file in use is trimmed last.
                        req.LatestRequest = DateTime.Now;
                        // Another request may still be decrypting this file, so this loop polls
                        // every 50 ms until it finishes.
                        while (req.IsLoading) //spin...
                        {
                            await Task.Delay(50).ConfigureAwait(false);
                        }
                        // The cached array is wrapped in a MemoryStream, so the decryption step
                        // below, which runs only for streams that are not memory streams, is
                        // skipped.
                        buffer = new RetainedMemoryStream(req.Bytes);
                        req = null;
                    } else {
                        buffer = FileManager.GetStream(localPath);
                    }
                } 
                catch (Exception)
                {
                    // Any failure while resolving, looking up or opening the file is answered with
                    // 404.
                    context.Response.ContentType = String.Empty;
                    context.Response.StatusCode = 404;
                    return true;
                }

                // A null stream leaves the request unhandled.
                if (buffer == null) return false;


                //----- Shall we decrypt the buffer? ----------------------------------------------------------
                if (DecryptionKey != null && !(buffer is MemoryStream))
                {
                    // Only files with a sidecar .iv file holding the CBC initialization vector are
                    // decrypted; other files are served as read.
                    string IVLocalPath = localPath + ".iv";
                    if (FileManager.FileExists(IVLocalPath))
                    {
                        CachedRequest req = null;
                        // Only decrypted .mp4 files go into the shared cache; other decrypted
                        // files are rebuilt on every request.
                        if (localPath.EndsWith(".mp4"))
                        {
                            try
                            {
                                // Before a new entry is added, the loop walks entries from most to
                                // least recently requested and adds up the sizes of finished ones.
                                // It evicts each entry once the running total passes 1000 MiB:
                                // with 600, 300 and 200 MiB in that order, the total reaches 1100
                                // at the third, so only that one is removed.
                                lock (CachedRequestsLock)
                                if (CachedRequests.Count > 0)
                                {
                                    var reqs = CachedRequests.Values.OrderBy((a) => a.LatestRequest).Reverse();
                                    long cachedSize = 0;
                                    long maxCachedSizeBytes = 1000L * 1024 * 1024;
                                    foreach (var r in reqs)
                                    {
                                        if (r.IsLoading) continue; //we'll do our best in the next batch (due to LatestRequest update we'll put this towards the beginning of the enumeration)

                                        cachedSize += r.Bytes.Length;
                                        if (cachedSize > maxCachedSizeBytes)
                                        {
                                            CachedRequests.Remove(r.Path);
                                        }
                                    }
                                }
                            } catch (Exception e1)
                            {
                            }

                            // The entry is registered with IsLoading true before decryption
                            // starts, so concurrent requests for the same file wait for it instead
                            // of decrypting again.
                            req = new CachedRequest(localPath);
                            lock (CachedRequestsLock) CachedRequests[localPath] = req;
                        }
                        Java.IO.FileInputStream fis = null;
                        try
                        {
                            fis = new Java.IO.FileInputStream(localPath);

                            // Decrypts with AES in CBC mode with PKCS5 padding, using
                            // DecryptionKey as the key and the bytes of the .iv file as the IV.
                            Cipher cipher = Cipher.GetInstance("AES/CBC/PKCS5Padding");
                            SecretKeySpec aesKey = new SecretKeySpec(DecryptionKey, "AES");
                            IvParameterSpec ivSpec = new IvParameterSpec(System.IO.File.ReadAllBytes(IVLocalPath));
                            cipher.Init(CipherMode.DecryptMode, aesKey, ivSpec);

                            RetainedMemoryStream newBuffer = new RetainedMemoryStream();
                            CipherOutputStream cos = new CipherOutputStream(newBuffer, cipher);
                            Byte[] fileBuffer = new byte[256 * 1024];
                            int n;
                            // Pushes the ciphertext through the cipher in 256 KiB chunks; the loop
                            // ends when the read returns -1.
                            while ((n = await fis.ReadAsync(fileBuffer).ConfigureAwait(false)) != -1)
                            {
                                await cos.WriteAsync(fileBuffer, 0, n).ConfigureAwait(false);
                            }
                            // Closing the cipher stream flushes the final padded block into
                            // newBuffer. On Android and UWP, RetainedMemoryStream ignores that
                            // close, so its contents stay readable.
                            cos.Close();

                            // GetBuffer can be longer than the data written, so exactly Length
                            // bytes are copied out.
                            byte[] bytes = new byte[newBuffer.Length];
                            Array.Copy(newBuffer.GetBuffer(), bytes, newBuffer.Length);

                            newBuffer.ReallyClose();
                            // The encrypted file stream is disposed and replaced with a stream
                            // over the plaintext.
                            buffer.Dispose();
                            buffer = new MemoryStream(bytes);

                            // Bytes is set before IsLoading is cleared, so waiting requests find
                            // the finished array.
                            if (req != null)
                            {
                                req.Bytes = bytes;
                                req.IsLoading = false;
                            }
                        }
                        finally
                        {
                            fis?.Close();
                            // If decryption threw, IsLoading is still true: the unfinished entry
                            // is removed and marked done so that waiting requests stop polling.
                            if (req != null && req.IsLoading)
                            {
                                lock (CachedRequestsLock) CachedRequests.Remove(localPath);
                                req.IsLoading = false;
                            }
                        }
                    }
                }
                //---------------------------------------------------------------------------------------------

                string utcTime = DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.CreateSpecificCulture("en-US"));  //i.e. Tue, 23 Jan 2018 23:00:31 GMT
                // The content type comes from the text after the last dot, so "a/b.min.js" gives
                // ".js"; a path with no dot is served as ".html".
                SetGeneralHeaders(context.Response, utcTime, localPath.Contains(".") ? "."+localPath.Split('.').Last() : ".html" );

                // Asset streams are copied whole. Content-Length comes from the asset descriptor,
                // and when OpenFd fails, for example on a compressed asset, no length is set.
                if (FileManager.IsAndroidAsset(localPath))
                {
                    AssetManager aman = Android.App.Application.Context.Assets;
                    AssetFileDescriptor afd = null;
                    try {
                        //!!! this is because aman.Open() uses a path relative to the assets default folder, while the localPath path is "/android_asset/path"
                        afd = aman.OpenFd(FileManager.GetAndroidAssetManagerPath(localPath));
                    } catch(Exception e) {
                    }

                    if (afd != null) context.Response.ContentLength64 = afd.Length;
                    await buffer.CopyToAsync(context.Response.OutputStream, 256 * 1024, ct).ConfigureAwait(false);
                } 
                else
                {
                    // Other files go through WriteFileAsync, which is given the Range header; HEAD
                    // requests skip this write.
                    if (sendBuffer) await WriteFileAsync(context.RequestHeader("Range"), context.Response, buffer, ct, false).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // A listener exception ends the request quietly; any other exception is rethrown.
                if (e is System.Net.HttpListenerException)
                    return true;
                
                throw;
            }
            finally
            {
                (buffer as RetainedMemoryStream)?.ReallyClose();
                // ReallyClose runs first because on Android and UWP, Dispose alone would leave a
                // RetainedMemoryStream open.
                buffer?.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Cache entry for one decrypted file: Bytes is filled when loading ends, and LatestRequest
        /// sets the eviction order.
        /// </summary>
        public class CachedRequest
        {
            public string Path { get; private set; }
            public byte[] Bytes { get; set; }
            public bool IsLoading { get; set; } = true;
            public DateTime LatestRequest { get; set; } = DateTime.Now;
            public CachedRequest(string path)
            {
                Path = path;
            }
        }

        /// <summary>
        /// MemoryStream whose Close does nothing on UWP and Android, so a wrapping stream such as
        /// CipherOutputStream can close it and the data stays readable. On those platforms
        /// ReallyClose is the real close; on other platforms Close works normally and ReallyClose
        /// does nothing.
        /// </summary>
        private class RetainedMemoryStream : MemoryStream
        {
            bool preventDefaultClosing = Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.UWP || Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android;

            public RetainedMemoryStream() : base()
            {
            }

            public RetainedMemoryStream(byte[] buffer) : base(buffer)
            {
            }

            public override void Close()
            {
                if (preventDefaultClosing) return;

                base.Close();
            }

            public void ReallyClose()
            {
                if (preventDefaultClosing) base.Close();
            }

        }
    }
}
