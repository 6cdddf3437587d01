/*
 * Boots the Android app and supplies the platform services that the shared Xamarin.Forms code
 * calls. MainApplication runs first: it starts a process-wide stopwatch, stores the application
 * context and sets up push notifications. MainActivity then initialises Forms and its plugins and
 * registers itself and the service classes below with the XLabs resolver. Registration happens
 * before LoadApplication, so the shared App can resolve these services while it is being built.
 * The download-complete receiver is kept on MainApplication's static fields, so it outlives any
 * single activity instance. The other classes are those services: path roots, file-system helpers,
 * a WebClient downloader and a background zip extractor that reports through events.
 */
using ValroVan.Droid.SharedBackgroundAudioChannel;
using AndroidX.Core.App;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Webkit;
using System;
using System.Net;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Essentials;
using Android.Media;
using Android.Media.Browse;
using Android.Graphics.Drawables;
using Acr.UserDialogs;
using System.Threading.Tasks;
using Plugin.Permissions;
using Rg.Plugins.Popup;
using System.IO;
using System.IO.Compression;
using Android.Runtime;
using AndroidX.AppCompat.App;
using Plugin.Permissions.Abstractions;
using XLabs.Ioc;
using XLabs.Serialization;
using XLabs.Serialization.JsonNET;
using Debug = System.Diagnostics.Debug;
using Plugin.PushNotification;
using Android.Net.Wifi;
using Android.Content.Res;
using Rg.Plugins.Popup.Exceptions;
using Rg.Plugins.Popup.Services;
using Android.Net;
using Android.Provider;
using Android.Database;
using Java.Util;
using Debugger = System.Diagnostics.Debugger;
using Android.Media.Session;
using Permission = Plugin.Permissions.Abstractions.Permission;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

namespace ValroVan.Droid
{
    /// <summary>
    /// Declaring the screen-size and orientation changes means rotation does not recreate the
    /// activity or rebuild the Forms tree. SingleInstance means later launches reuse this instance
    /// and arrive through OnNewIntent.
    /// </summary>
    [Activity(ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, MainLauncher = true, LaunchMode = LaunchMode.SingleInstance)]
    public class MainActivity : FormsAppCompatActivity, IValroVanApp
    {
        public bool ExpansionFileDownloadCompleted = false;
        public double ExpansionFileDownloadCurrentProgress = 0;

        /// <summary>
        /// Startup order matters here. Toolbar resources are set before base.OnCreate, the resolver
        /// is filled before Forms and App start, and every plugin is initialised before
        /// LoadApplication builds the shared App.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            // FormsAppCompatActivity reads these layout resources while base.OnCreate runs, so
            // they must be assigned before it.
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.toolbar;
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;

            // The splash drawable stays as the window background until Forms content is drawn over
            // it.
            Window.SetBackgroundDrawableResource(Resource.Drawable.splash);

            base.OnCreate(bundle);

            // The resolver can be set only once per process, so a container left by an earlier
            // activity instance is reset and this instance registers itself again.
            if (Resolver.IsSet)
            {
                Resolver.ResetResolver();
            }
            SetIoc();

            // Forms only accepts flags before Forms.Init, so this call has to stay above it.
            Forms.SetFlags(new[] { "FastRenderers_Experimental" });
            Xamarin.Forms.Forms.Init(this, bundle);
            FormsMaterial.Init(this, bundle);

            Xamarin.Essentials.Platform.Init(this, bundle);
			Popup.Init(this, bundle);
            UserDialogs.Init(this);

            // NotificationChannel exists only from API 26, so older devices skip this block.
            // Because the channel's importance is Low, its notifications make no sound.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 26)
            { 
                NotificationChannel notificationChannel = new NotificationChannel("location_notification", "Audio", NotificationImportance.Low)
                {
                    Description = "Audio Player",
                };
                NotificationManager notificationService = (NotificationManager)GetSystemService(Context.NotificationService);
                notificationService.CreateNotificationChannel(notificationChannel);
            }

            // Screen size is converted to density-independent pixels. For example, 1080 px at
            // density 2.625 gives 411 dp.
            int width_dp = (int)(Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density);
            int height_dp = (int)(Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density);
            // Phones and any screen whose longer side is under 992 dp are locked to landscape. For
            // example, a 411 x 731 dp screen has a longer side of 731, so it is locked. Larger
            // non-phone screens may also rotate to portrait.
            if (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone || System.Math.Max(width_dp, height_dp) < 992)
            {
                DeviceManager.SetGenericSupportedInterfaceOrientations(allowLandscape: true, allowPortrait: false);
            }
            else
            {
                DeviceManager.SetGenericSupportedInterfaceOrientations(allowLandscape: true, allowPortrait: true);
            }


            if (App.Config.Diagnostics.WebView.EnableAndroidWebViewDevTools)
            {
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }

            // The receiver lives in a static field and is registered on the application context,
            // so it is registered only once per process, however many times the activity is
            // created.
            if (MainApplication.DownloadCompletedBroadcastReceiver == null)
            {
                var downloadCompletedIntentFilter = new IntentFilter(Android.App.DownloadManager.ActionDownloadComplete);
                MainApplication.DownloadCompletedBroadcastReceiver = new DownloadCompletedBroadcastReceiver();
                // From API 34 onwards this overload, which also takes a flags value, is used.
                // Older versions use the two-argument overload.
                if (Android.OS.Build.VERSION.SdkInt > BuildVersionCodes.Tiramisu)
                {
                    MainApplication.AppContext.RegisterReceiver(MainApplication.DownloadCompletedBroadcastReceiver, downloadCompletedIntentFilter, ActivityFlags.GrantWriteUriPermission);
                }
                else
                {
                    MainApplication.AppContext.RegisterReceiver(MainApplication.DownloadCompletedBroadcastReceiver, downloadCompletedIntentFilter);
                }
            }


            InitCustomCode(this, bundle);


            // The App is constructed only after all platform setup above has finished.
            LoadApplication(new App());
            DeviceManager.SetImmersiveMode(value: false);
            // The launch intent is passed to the push plugin, so a notification that started the
            // app is handled.
            PushNotificationManager.ProcessIntent(this, this.Intent, true);

        }

        /// <summary>
        /// The activity itself is registered as an instance under two service types. The other
        /// registrations map interfaces to the concrete types the container creates.
        /// </summary>
        private void SetIoc()
        {
            var container = new SimpleContainer();
            container.Register<FormsAppCompatActivity>(this);
            container.Register<IValroVanApp>(this);
            container.Register<IFileDownloader, FileDownloader>();
            container.Register<IFileBackgroundDownloader, FileBackgroundDownloader>();
            container.Register<DownloadManager.INativeHelper, FileBackgroundDownloader>();
            container.Register<IZipUtility, ZipUtility_Android>();
            container.Register<IJsonSerializer, JsonSerializer>();
            container.Register<IBaseUri, BaseUri_Android>();
            container.Register<ILocalFileHelper, LocalFileHelper_Android>();
            Resolver.SetResolver(container.GetResolver());
        }

        /// <summary>
        /// With SingleInstance launches, notification taps that reach a running app come through
        /// here rather than OnCreate, so the intent is passed to the push plugin here as well.
        /// </summary>
        protected override async void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            PushNotificationManager.ProcessIntent(this, intent, true);

        }

        /// <summary>
        /// Only playable items start playback, through the activity's media transport controls.
        /// Other items are ignored.
        /// </summary>
        public void OnMediaItemSelected(MediaBrowser.MediaItem item)
        {
            if (item.IsPlayable)
            {
                MediaController.GetTransportControls().PlayFromMediaId(item.MediaId, null);
            }
        }


        /// <summary>
        /// Each cleanup step has its own try, so a failure while disconnecting billing does not
        /// stop the music service from being stopped.
        /// </summary>
        protected override async void OnDestroy()
        {
            // base.OnDestroy runs before any await so it completes before this method returns.
            base.OnDestroy();
            try
            {
                await NativeStoreManager.Billing?.DisconnectAsync();
            }
            catch (Exception)
            {
            }
            try
            {
                MusicService.Current?.Stop(true);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// The result goes to both Xamarin.Essentials and the Permissions plugin, so whichever
        /// library issued the request can complete its pending task.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Open popups get the back press first. The base handler runs only when no popup consumes
        /// it.
        /// </summary>
        public override void OnBackPressed()
        {
            Popup.SendBackPressed(base.OnBackPressed);
        }


        /// <summary>
        /// Copies the file behind a VIEW intent's URI into FileManager.IncomingFolder and returns
        /// its full path. It returns null, after showing an alert, when the content cannot be
        /// opened.
        /// </summary>
        private async Task<string> CopyIntentViewFileToIncomingFolder(Intent intent)
        {
            try
            {
                // A failure while checking or requesting the storage permission is ignored. The
                // copy is attempted whatever the outcome, and a stream that cannot be opened leads
                // to the alert below.
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                if (status != PermissionStatus.Granted)
                {
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage });
                    if (results.ContainsKey(Permission.Storage))
                        status = results[Permission.Storage];
                }

            }
            catch (Exception)
            {
            }


            Stream inputStream = null;
            Android.Net.Uri uri = intent.Data;
            try
            {
                // Any exception from the resolver, such as for a missing or inaccessible URI, is
                // treated the same as a null stream.
                inputStream = ContentResolver.OpenInputStream(uri);
            }
            catch (System.Exception)
            {
                inputStream = null;
            }

            if (inputStream == null)
            {
                UIManager.Current.DisplayAlert("Error opening file", "Please try to open file from \"Downloads\"", null);
                return null;
            }

            //get filename from uri;
            var fileName = "download.xpub";
            // The default name is kept when the scheme is neither file nor content, or when no
            // display name can be read.
            if (uri.Scheme.Equals("file"))
            {
                fileName = Path.GetFileName(uri.Path);
            }
            else if (uri.Scheme.Equals("content"))
            {
                string displayName = null;

                var authorityStringPath = uri.Authority;
                ICursor cursor = null;

                try
                {
                    // For content URIs, the display name comes from the provider's "_display_name"
                    // column on the first row. The cursor is closed in the finally block even if
                    // reading fails.
                    cursor = ContentResolver.Query(uri, null, null, null, null);
                    if (cursor != null && cursor.MoveToFirst())
                    {
                        displayName = cursor.GetString(cursor.GetColumnIndex("_display_name"));
                    }
                }
                finally
                {
                    if (cursor != null)
                    {
                        cursor.Close();
                    }
                }

                // Only the last path segment is kept. For example, "docs/book.xpub" becomes
                // "book.xpub", so the target always sits directly in the incoming folder.
                if (!string.IsNullOrEmpty(displayName))
                    displayName = Path.GetFileName(displayName);

                if (!string.IsNullOrEmpty(displayName))
                    fileName = displayName;
            }

            // Any existing file with the same name is deleted first, so the newest copy replaces
            // it.
            var sourcePath = Path.Combine(FileManager.IncomingFolder, fileName); ;
            if (FileManager.FileExists(sourcePath))
            {
                FileManager.DeleteFile(sourcePath);
            }
            var fileOutputStream = System.IO.File.Create(sourcePath);
            inputStream.CopyTo(fileOutputStream);
            inputStream.Close();
            fileOutputStream.Close();

            return sourcePath;
        }


        /// <summary>
        /// KeepScreenOn applies to this activity's window only, and clearing it lets the screen
        /// time out again.
        /// </summary>
        public void SetShouldNotSleep(bool shouldNotSleep)
        {
            if (shouldNotSleep)
                this.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            else
                this.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);

        }

        public void OnStartupCompleted()
        {
        }


        public void SetTheme(ThemeManager Theme)
        {
        }

        /// <summary>
        /// WebView caches are shared by all WebViews in the app, so a temporary WebView is enough.
        /// Passing true also removes the cached disk files.
        /// </summary>
        public void PurgeWebCache()
        {
            new Android.Webkit.WebView(this).ClearCache(true);
        }

        /// <summary>
        /// Opens the system settings screen for this package, identified by a "package:" URI. If
        /// launching it throws, the exception is ignored.
        /// </summary>
        public void OpenSystemSettings()
        {
            try
            {
                var intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
                intent.SetData(Android.Net.Uri.Parse("package:" + MainApplication.AppContext.PackageName));
                Xamarin.Forms.Forms.Context.StartActivity(intent);
            }
            catch
            { }
        }

        public void GenerateHapticFeedback()
        {
        }

        /// <summary>
        /// This is the time since MainApplication.OnCreate started the stopwatch, which is not the
        /// same as time since this activity started.
        /// </summary>
        public long GetElapsedMilliseconds()
        {
            return MainApplication.GetElapsedMilliseconds();
        }

        public string GetDeviceName()
        {
            return Build.Model;
        }

        /// <summary>
        /// This is the same process-wide WebView debugging switch that the diagnostics config can
        /// turn on in OnCreate.
        /// </summary>
        public void SetAuthoringMode(bool value)
        {
            Android.Webkit.WebView.SetWebContentsDebuggingEnabled(value);
        }

        /// <summary>
        /// Returns the IPv4 broadcast address of the current Wi-Fi network, or null if anything
        /// fails, for example when no Wi-Fi service or DHCP info is available.
        /// </summary>
        public string GetBroadcastAddress()
        {
            try
            {
                DhcpInfo dhcp = (this.GetSystemService(WifiService) as WifiManager).DhcpInfo;
                int broadcast = (dhcp.IpAddress & dhcp.Netmask) | ~dhcp.Netmask;
                byte[] quads = new byte[4];
                for (int k = 0; k < 4; k++)
                    quads[k] = (byte)((broadcast >> k * 8) & 0xFF);
                return new IPAddress(quads).ToString();
            }
            catch (System.Exception)
            {
                return null;
            }

        }
        public bool CheckSystemVersion(int major, int minor, int bug)
        {
            throw new Exception("IValroVanApp.CheckSystemVersion functionality is not yet implemented for android systems");
        }


        public void InitCustomCode(Context ctx, Bundle bundle)
        {

        }
    }

    /// <summary>
    /// Supplies the root paths the shared code builds URIs and file paths from. The app and hybrid
    /// web view roots both point to the APK's asset folder.
    /// </summary>
    public class BaseUri_Android : IBaseUri
    {
        public string GetApp()
        {
            return "/android_asset/";
        }

        public string GetAppData()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        }

        public string GetAppExternalData()
        {
            // The system data directory's absolute path is passed as the type argument, so the
            // result is a subfolder of this app's external files directory.
            return MainApplication.AppContext.GetExternalFilesDir(Android.OS.Environment.DataDirectory.AbsolutePath).AbsolutePath;
        }

        public string GetHybridWebViewContentsFolder()
        {
            return "/android_asset/";
        }
    }

    /// <summary>
    /// Wraps System.IO for the shared file code, and adds copying of packaged APK assets.
    /// DirectoryExists and IsDirectory give the same result.
    /// </summary>
    public class LocalFileHelper_Android : ILocalFileHelper
    {
        public void WriteLocalFile(string path, string text)
        {
            System.IO.File.WriteAllText(path, text);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void DeleteDirectory(string path)
        {
            Directory.Delete(path, true);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
        public long GetSize(string path)
        {
            return new FileInfo(path).Length;
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public void MoveFile(string fromPath, string toPath)
        {
            File.Move(fromPath, toPath);
        }

        /// <summary>
        /// Recursively copies the asset at path (a folder or a single file) to destNoBundlePath on
        /// disk. An asset that lists entries is treated as a folder and each entry is copied in
        /// turn. An asset that lists nothing, including an empty asset folder, is copied as a file.
        /// </summary>
        public void CopyBundleDirectory(string path, string destNoBundlePath)
        {
            AssetManager assets = global::Android.App.Application.Context.Assets;
            string[] assetList = null;
            assetList = assets.List(path);
            //Directory
            if (assetList?.Any() == true)
            {
                //Remove destination file
                if (FileManager.FileExists(destNoBundlePath))
                {
                    FileManager.DeleteFile(destNoBundlePath);
                }
                this.CreateDirectory(destNoBundlePath);

                foreach (var file in assetList)
                {
                    string destFilePath = Path.Combine(destNoBundlePath, file);
                    this.CopyBundleDirectory(Path.Combine(path,file), destFilePath);
                }
            }
            else
            {
                // Create truncates an existing file, so no old trailing bytes remain.
                using (var dest = File.Create(destNoBundlePath))
                {
                    var src = assets.Open(path);
                    src.CopyTo(dest);
                }
            }
        }

        public IEnumerable<string> EnumerateDirectories(string path, bool recursively)
        {
            return Directory.EnumerateDirectories(path, "*", recursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Without a pattern, only the top-level files are listed. With a pattern, subfolders are
        /// searched as well.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(string path, string searchPattern = null)
        {
            return string.IsNullOrEmpty(searchPattern) ? Directory.EnumerateFiles(path) : Directory.EnumerateFiles(path, searchPattern, SearchOption.AllDirectories);
        }

        public ulong GetAvailableSystemDiskSpace()
        {
            var stat = new StatFs(Android.OS.Environment.DataDirectory.Path);
            // Free bytes are block size times available blocks. For example, 4096 x 1,000,000 =
            // 4,096,000,000 bytes.
            var bytesAvailable = stat.BlockSizeLong * stat.AvailableBlocksLong;
            return (ulong)(bytesAvailable);
        }

        public string GetParent(string path)
        {
            return Directory.GetParent(path).ToString();
        }

        public bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Every source subfolder is created first, then every file is copied over. Target paths
        /// come from swapping the source prefix for the destination. For example, with source
        /// "/a/src" and destination "/a/dst", "/a/src/img/x.png" becomes "/a/dst/img/x.png".
        /// Existing files are overwritten.
        /// </summary>
        public void CopyDirectory(string sourcePath, string destPath)
        {
            Directory.CreateDirectory(destPath);
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destPath));
            }

            //Copy all the files & Replaces any files with the same name
            foreach (string fromFile in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(fromFile, fromFile.Replace(sourcePath, destPath), true);
            }
        }

        /// <summary>
        /// Uses the same prefix swap as CopyDirectory, then deletes the source tree. File.Move here
        /// does not overwrite, so an existing target file makes it throw, leaving some files
        /// already moved and the source still in place.
        /// </summary>
        public void MoveDirectory(string sourcePath, string destPath)
        {
            Directory.CreateDirectory(destPath);
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destPath));
            }

            //Move all the files
            foreach (string fromFile in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                File.Move(fromFile, fromFile.Replace(sourcePath, destPath));
            }
            DeleteDirectory(sourcePath);


        }
    }

    /// <summary>
    /// Downloads one URL to one file with WebClient and reports through its events. Each call makes
    /// a new WebClient, and CancelAsync acts only on the most recent one.
    /// </summary>
    public class FileDownloader : IFileDownloader
    {
        public string Url { get; private set; } = "";
        public string Destination { get; private set; } = "";

        private WebClient WebClient;

        public FileDownloader() { }

        public void DownloadFileAsync(string url, string destination)
        {
            // If either argument is empty, the call returns with no event raised.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(destination))
                return;

            Url = url;
            Destination = destination;
            WebClient = new WebClient();
            WebClient.DownloadProgressChanged += (s, e) =>
            {
                if (DownloadProgressChanged != null) DownloadProgressChanged(this, new FileOperationProgress { BytesDone = e.BytesReceived, BytesTotal = e.TotalBytesToReceive });
            };
            WebClient.DownloadFileCompleted += (s, e) =>
            {
                // A cancelled download raises no event and leaves any partial file where it is.
                if (e.Cancelled) return;
                if (e.Error == null && DownloadCompleted != null)
                    DownloadCompleted(this, null);
                else if (e.Error != null && DownloadError != null)
                {
                    // The partial file is removed only in this branch, which runs only when
                    // DownloadError has a subscriber. Setting KeepPartialDownloadFileOnError keeps
                    // the file.
                    if (!KeepPartialDownloadFileOnError && FileManager.FileExists(destination))
                        FileManager.DeleteFile(destination);
                    string error = e.Error.Message;
                    try
                    {
                        // For a WebException, the inner message (for example a name-resolution
                        // failure) is reported in place of the generic outer one.
                        if (e.Error is WebException && e.Error.InnerException != null)
                            error = e.Error.InnerException.Message;
                    }
                    catch (Exception) { }
                    DownloadError(this, error);
                }
            };
            WebClient.DownloadFileAsync(new System.Uri(url), destination);
        }

        public void CancelAsync()
        {
            if (WebClient != null)
                WebClient.CancelAsync();
        }

        /// <summary>
        /// Gets or sets if we should keep the partial downloaded file on error
        /// </summary> 
        public bool KeepPartialDownloadFileOnError
        {
            get;
            set;
        }

        /// <summary>
        /// Occurs when download progress changed
        /// </summary>
        public event EventHandler<FileOperationProgress> DownloadProgressChanged;

        /// <summary>
        /// Occurs when download completed
        /// </summary>
        public event EventHandler DownloadCompleted;

        /// <summary>
        /// Occurs when failed to download
        /// </summary>
        public event EventHandler<string> DownloadError;

    }

    /// <summary>
    /// Extracts a zip archive to a folder on a thread-pool task and reports ProgressChanged, Error
    /// and Completed on the main thread. UnZipFileAsync is async void, so callers learn the outcome
    /// only from these events.
    /// </summary>
    public class ZipUtility_Android : IZipUtility
    {
        public string Source { get; private set; } = "";
        public string Destination { get; private set; } = "";

        private bool ErrorOccurred = false;

        public ZipUtility_Android() { }

        /// <summary>
        /// If either argument is empty, the call returns with no event. Once the task ends,
        /// Completed is raised only if ErrorOccurred is still false.
        /// </summary>
        public async void UnZipFileAsync(string source, string destination)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(destination))
                return;

            Source = source;
            Destination = destination;
            await Task.Run(() =>
            {
                try
                {
                    FileManager.CreateDirectory(destination);

                    var zip = ZipFile.Open(source, ZipArchiveMode.Read);

                    // The trailing separator makes the prefix check below exact. For example, with
                    // destination "/x/out", a path like "/x/outside/f" does not pass as inside it.
                    string destinationRoot = Path.GetFullPath(destination);
                    if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        destinationRoot += Path.DirectorySeparatorChar;

                    var Entries = zip.Entries;
                    double count = 0;
                    double TotalCount = Entries.Count();
                    foreach (ZipArchiveEntry entry in Entries)
                    {
                        count++;

                        // The entry path is resolved in full, so any ".." segments are collapsed.
                        // An entry that lands outside the destination throws, which ends the whole
                        // extraction through the catch below.
                        string targetPath = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                        if (!targetPath.StartsWith(destinationRoot, StringComparison.Ordinal))
                            throw new IOException("Zip entry is outside of the destination folder: " + entry.FullName);

                        string targetDir = Path.Combine(destination, Path.GetDirectoryName(entry.FullName));

                        if (!FileManager.DirectoryExists(targetDir))
                            FileManager.CreateDirectory(targetDir);

                        // Entries ending in "/" are folders and only get their folder created.
                        // ExtractToFile does not overwrite, so a file that already exists at the
                        // target raises Error.
                        if (!entry.FullName.EndsWith("/"))
                        {
                            entry.ExtractToFile(targetPath);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // Progress is counted over all entries, including folders. For
                                // example, the third of four entries reports 0.75.
                                var progress = count / TotalCount;
                                ProgressChanged(this, progress);

                            });

                        }
                    }

                }
                catch (Exception e)
                {
                    // The first failure is flagged and reported once. This flag also stops
                    // Completed from being raised afterwards.
                    if (ErrorOccurred) return;

                    ErrorOccurred = true;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (Error != null) Error(this, e.Message);
                    });
                }
            });

            if (ErrorOccurred) return;

            Device.BeginInvokeOnMainThread(() =>
            {
                if (Completed != null)
                    Completed(this, null);
            });
        }

        public event EventHandler<double> ProgressChanged;

        /// <summary>
        /// Occurs when Completed
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        /// Occurs when Error
        /// </summary>
        public event EventHandler<string> Error;
    }

    /// <summary>
    /// Created by Android before any activity. Its static fields hold the state MainActivity and
    /// the services read: the application context, the download receiver and the uptime stopwatch.
    /// </summary>
    [Application]
    public class MainApplication : Android.App.Application, Android.App.Application.IActivityLifecycleCallbacks
    {

        /// <summary>
        /// Xamarin.Android needs this handle constructor to wrap an instance that Java creates.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership transer) : base(handle, transer) {
        }

        public static bool isRunning = false;
        public static Context AppContext;
        public static BroadcastReceiver DownloadCompletedBroadcastReceiver;

        /// <summary>
        /// The stopwatch starts before base.OnCreate, so elapsed time covers nearly all of the
        /// process's startup.
        /// </summary>
        public override void OnCreate()
        {
            isRunning = true;

            // Forces the light theme whatever the system dark-mode setting is.
            AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;

            AppStopWatch = new System.Diagnostics.Stopwatch();
            AppStopWatch.Start();

            base.OnCreate();
            RegisterActivityLifecycleCallbacks(this);
            FFImageLoading.Forms.Platform.CachedImageRenderer.Init(true);

            // Stored before any activity runs, so MainActivity can register receivers and build
            // package URIs from it.
            AppContext = ApplicationContext;

            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this);


            if ((int)Android.OS.Build.VERSION.SdkInt >= 26)
            {
                // Notification channel is required on Android 8 and above, otherwise receiving notification will cause an exception
                PushNotificationManager.DefaultNotificationChannelId = "DefaultChannel";
                PushNotificationManager.DefaultNotificationChannelName = "General";
            }

            PushNotificationManager.Initialize(this, false, true, true);
            PushNotificationManager.IconResource = Resource.Drawable.icon_small;
            CrossPushNotification.Current.OnNotificationReceived += (s, p) =>
            {
            };
        }

        /// <summary>
        /// The receiver registered by MainActivity is unregistered here, because it belongs to the
        /// application rather than to an activity.
        /// </summary>
        public override void OnTerminate()
        {
            if (DownloadCompletedBroadcastReceiver != null)
                UnregisterReceiver(DownloadCompletedBroadcastReceiver);
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState) { }

        public void OnActivityDestroyed(Activity activity) { }

        public void OnActivityPaused(Activity activity) { }

        public void OnActivityResumed(Activity activity) { }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }

        public void OnActivityStarted(Activity activity) { }

        public void OnActivityStopped(Activity activity) { }

        static System.Diagnostics.Stopwatch AppStopWatch;
        /// <summary>
        /// Returns 0 until OnCreate has created the stopwatch.
        /// </summary>
        public static long GetElapsedMilliseconds()
        {
            return AppStopWatch == null ? 0 : AppStopWatch.ElapsedMilliseconds;
        }
    }
}
