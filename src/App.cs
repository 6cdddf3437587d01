/*
 * Boots and runs the Xamarin.Forms application. The constructor reads the assembly version,
 * resolves the platform service into NativeApp, restores the language, builds the library and
 * remote catalogs, and chooses the login, coupon and subscription managers from the nested Config
 * settings. It then applies the theme, installs the main page and starts a keep-awake check. The
 * lifecycle overrides share static state (IsBackgrounded, the sleep timestamp, the
 * foreground-session clock and the rating-prompt timer). OnStartupCompleted and
 * OnOnboardingCompleted are static hooks that set progress flags, and OnboardingCompleted gates
 * most of OnResume. Config holds fixed settings as static getters, and CustomActions holds
 * replaceable hooks, some of which InitCustomCode fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Essentials;
using Plugin.PushNotification;
using System.Globalization;
using XLabs.Ioc;
using Syncfusion.Licensing;


namespace ValroVan
{
    /// <summary>
    /// Most members are static so other classes can read app-wide state without holding the
    /// instance. The instance side is the Xamarin.Forms Application, whose constructor and
    /// lifecycle overrides write that static state.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Backgrounded is raised as the last step of OnSleep, after foreground time has been
        /// settled. Resumed is raised only at the end of OnResume, and the early return there skips
        /// it until onboarding has completed.
        /// </summary>
        public static event EventHandler Backgrounded;
        public static event EventHandler Resumed;
        
        /// <summary>
        /// Returns Shelf here, so every branch on CurrentIdiom (the rating prompt, the web-cache
        /// purge, AuthoringMode, the sleep lock) is evaluated against Shelf.
        /// </summary>
        public static Idiom CurrentIdiom { get { return Idiom.Shelf; } }

        /// <summary>
        /// Assigned once, in the constructor, from the assembly version of this App's runtime type.
        /// </summary>
        public static AppVersion Version { get; private set; }

        /// <summary>
        /// Starts true and becomes false only in OnStart, so code that runs before OnStart,
        /// including the whole constructor, sees true.
        /// </summary>
        public static bool IsDesignMode { get; private set; } = true;

        /// <summary>
        /// Resolved in the constructor through the XLabs resolver. The static forwarding methods
        /// below dereference it, so they assume the constructor has already run.
        /// </summary>
        public static IValroVanApp NativeApp { get; private set; }

        /// <summary>
        /// Set once by OnStartupCompleted and never reset.
        /// </summary>
        public static bool StartupCompleted { get; private set; } = false;
        /// <summary>
        /// Set by OnOnboardingCompleted. Until then OnResume only clears IsBackgrounded and
        /// returns, so no foreground session or catalog reload happens.
        /// </summary>
        public static bool OnboardingCompleted { get; private set; } = false;

        /// <summary>
        /// On the desktop idiom this is always false, even while backgrounded. On other idioms it
        /// equals IsBackgrounded.
        /// </summary>
        public static bool IsPaused { get { return (Device.Idiom != TargetIdiom.Desktop && IsBackgrounded); } }
        public static bool IsBackgrounded { get; private set; } = false;

        /// <summary>
        /// The getter reports the Name of the culture actually stored in LocalizedStrings, which
        /// can differ from the string last assigned when that string was rejected.
        /// </summary>
        public static String CurrentLocalization
        {
            get
            {
                return LocalizedStrings.Culture.Name;
            }
            set
            {
                CultureInfo cultureInfo;
                // An unknown culture name, or null, makes the CultureInfo constructor throw. The
                // bare catch then falls back to "en". The catalogs and the stored preference below
                // still receive the raw value, not "en".
                try
                {
                    cultureInfo = new CultureInfo(value);
                }
                catch
                {
                    cultureInfo = new CultureInfo("en");
                }

                LocalizedStrings.Culture = cultureInfo;

                // In the constructor this setter runs before InitWithLibrary and before the remote
                // catalog is assigned, so these null checks matter at startup. Later assignments
                // also reach whichever catalogs exist by then.
                if (CatalogManager.RemoteCatalog != null)
                {
                    CatalogManager.RemoteCatalog.CurrentLocalization = value;
                }
                if (CatalogManager.LibraryCatalog != null)
                {
                    CatalogManager.LibraryCatalog.CurrentLocalization = value;
                }
                // Persisted so that the constructor's lookup of the "CurrentLocalization"
                // preference restores this choice on the next launch.
                PreferencesManager.SetString("CurrentLocalization", value);
            }
        }
        /// <summary>
        /// Only a culture whose Name is exactly "ar" yields RightToLeft. A regional name such as
        /// "ar-EG" would give LeftToRight.
        /// </summary>
        public static FlowDirection CurrentFlowDirection { get { return (CurrentLocalization == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight); } }
        public static CultureInfo CurrentCulture { get { return LocalizedStrings.Culture; } }

        /// <summary>
        /// Returns 0 until NativeApp has been resolved in the constructor.
        /// </summary>
        public static long ElapsedMilliseconds { get { return (NativeApp == null) ? 0 : NativeApp.GetElapsedMilliseconds(); } }

        public struct AppVersion
        {
            public readonly int Major;
            public readonly int Minor;
            public readonly int Patch;
            public readonly string Long;
            public readonly string Short;

            public AppVersion(App myApp)
            {
                var assemblyName = new AssemblyName(myApp.GetType().GetTypeInfo().Assembly.FullName);
                Major = assemblyName.Version.Major;
                Minor = assemblyName.Version.Minor;
                Patch = assemblyName.Version.Build;
                Long = $"{Major}.{Minor}.{Patch}.{assemblyName.Version.Revision}";
                Short = $"{Major}.{Minor}.{Patch}";
            }
        }
        
        /// <summary>
        /// Set by OnSleep, then read and cleared by OnResume to measure how long the app slept. The
        /// setter raises PropertyChanged only when the value actually changes.
        /// </summary>
        DateTime? sleepDateTime = null;
        private DateTime? SleepDateTime
        {
            get { return sleepDateTime; }
            set
            {
                if (SleepDateTime == value)
                    return;

                sleepDateTime = value;
                OnPropertyChanged(nameof(SleepDateTime));
            }
        }

        /// <summary>
        /// Non-null only while a foreground session is running. OnResume (after onboarding) and
        /// OnOnboardingCompleted set it, and OnSleep clears it after folding its length into the
        /// total.
        /// </summary>
        static DateTime? ForegroundSessionStartDateTime { get; set; } = null;
        static TimeSpan ForegroundTimeExcludingCurrentSession { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// Totals all closed sessions plus the running one, measured on the local clock. Example:
        /// 10 minutes already accumulated plus a session that began 3 minutes ago gives 13 minutes.
        /// </summary>
        public static TimeSpan ForegroundTime { get { return ForegroundTimeExcludingCurrentSession + (ForegroundSessionStartDateTime.HasValue ? (DateTime.Now - ForegroundSessionStartDateTime.Value) : TimeSpan.Zero); } }

        /// <summary>
        /// The one-shot timer that shows the rating prompt. Each ScheduleAppReview call assigns a
        /// new one, and OnSleep disables it and drops the reference.
        /// </summary>
        static System.Timers.Timer AppReviewTimer { get; set; } = null;

        #region Initialization

        /// <summary>
        /// The steps run in a set order. Notifications and LocalizedStrings are initialised before
        /// they are used, the language is fixed before the catalogs exist, the catalogs exist
        /// before login and store managers are chosen, and UIManager is initialised before MainPage
        /// is read from it.
        /// </summary>
        public App()
        {
            // Points the Windows platform-specific image lookup at the "Assets" folder through the
            // Windows platform configuration API.
            var windowsConfig = Current.On<Xamarin.Forms.PlatformConfiguration.Windows>();
            Xamarin.Forms.PlatformConfiguration.WindowsSpecific.Application.SetImageDirectory(windowsConfig, "Assets");


            // VERSION
            Version = new AppVersion(this);

            // PLATFORM
            NativeApp = Resolver.Resolve<IValroVanApp>();

            // INIT
            DeviceManager.Init();
            // Notifications is initialised here, ahead of the Subscribe call further down in this
            // constructor.
            Notifications.Init();
            
            // Installs the subscription product ids and CustomActions hooks before the catalog and
            // subscription managers below are created.
            InitCustomCode();

            switch (CurrentIdiom)
            {
                default:
                    break;
            }

            // Must run before CurrentLocalization is assigned, because the setter writes
            // LocalizedStrings.Culture.
            LocalizedStrings.Init();

            // Defaults to "en" and is replaced by the device language's two-letter code when the
            // current culture can be read. Any exception leaves "en".
            var currentLocalization = "en";

            try
            {
                currentLocalization = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            }
            catch (Exception)
            {
                // Forget it, default to 'en'.
            }

            string storedLocalization = PreferencesManager.GetString("CurrentLocalization", null);

            // A stored, non-empty preference wins over the device language. Example: on a French
            // device with nothing stored, "fr" is used. If "ar" was stored earlier, "ar" is used
            // even on that French device.
            CurrentLocalization = (String.IsNullOrEmpty(storedLocalization) ? currentLocalization : storedLocalization);

            DownloadManager.Init();
            ViewerManager.Init();

            var localLibraryBasePath = FileManager.LibraryFolder;

            // The library catalog is rooted at FileManager.LibraryFolder and is created on every
            // launch, whether or not a remote backend is configured.
            CatalogManager.InitWithLibrary(new LibraryCatalogManager(localLibraryBasePath));

            // With the Config values shown (backend enabled, type ShelfCMS), the remote catalog is
            // a ShelfCmsBackend.
            if (Config.Shelf.Backend.Enabled && Config.Shelf.Backend.Type == ShelfBackendType.ShelfCMS)
            {
                CatalogManager.RemoteCatalog = new ShelfCmsBackend();
            }

            // Login, coupon and subscription setup all depend on a remote catalog. Without one,
            // none of these managers is configured.
            if (CatalogManager.RemoteCatalog != null)
            {
                if (Config.Shelf.Auth.Login.Enabled) {
                    // The immediately invoked lambda picks the login backend from
                    // Config.Shelf.Auth.Backend.Type. The Default case casts the remote catalog
                    // with "as", which yields a null Backend if the catalog does not implement
                    // IClassicLoginProvider. An unlisted type returns null, and that null is then
                    // assigned to LoginManager.Current.
                    var loginManager = ((Func<ILoginManager>)(() => {
                        switch (Config.Shelf.Auth.Backend.Type) {
                            case ShelfAuthBackendType.Default:
                                var classicLoginProvider = CatalogManager.RemoteCatalog as IClassicLoginProvider;
                                return new ClassicLoginManager() {
                                    Backend = classicLoginProvider
                                };
                            case ShelfAuthBackendType.ShelfBackend:
                                // ShelfBackend.Init has to run before ShelfBackend.Current is read
                                // on the next statement.
                                ShelfBackend.Init();
                                return new ClassicLoginManager()
                                {
                                    Backend = ShelfBackend.Current
                                };
                            case ShelfAuthBackendType.Publisher:
                                return new ClassicLoginManager()
                                {
                                    Backend = new PublisherAuthBackend()
                                };
                            default:
                                return null;
                        }
                    }))();

                    LoginManager.Current = loginManager;
                    // The mandatory and strict flags and the three RequiredFor switches are copied
                    // from Config. With the values shown, login is optional, strict mode is on,
                    // and login is required for locked items and in-app purchases but not for
                    // subscriptions.
                    LoginManager.Mandatory = Config.Shelf.Auth.Login.Mandatory;
                    LoginManager.StrictMode = Config.Shelf.Auth.Login.Strict;

                    LoginManager.LoginRequired.GetLockedItems = Config.Shelf.Auth.Login.RequiredFor.LockedItems;
                    LoginManager.LoginRequired.InAppPurchases = Config.Shelf.Auth.Login.RequiredFor.InAppPurchases;
                    LoginManager.LoginRequired.Subscriptions = Config.Shelf.Auth.Login.RequiredFor.Subscriptions;
                }

                if (Config.Shelf.Coupons.Enabled && (Config.Shelf.Coupons.Backend.Type == ShelfCouponsBackendType.Default))
                {
                    // The coupon manager comes from ShelfCmsBackend.Current, not from
                    // RemoteCatalog. The "as" cast passes null to Init if that object does not
                    // implement ICouponsManager.
                    CouponsManager.Init(ShelfCmsBackend.Current as ICouponsManager);
                }

                // AllYouCanEat and AllYouCanEatLegacy share one manager type. Any other backend
                // type leaves SubscriptionsManager uninitialised.
                if (Config.Shelf.Subscriptions.Enabled) {
                    if (Config.Shelf.Subscriptions.Backend.Type == ShelfSubscriptionsBackendType.ServerBacked) {
                        SubscriptionsManager.Init(new ServerBackedSubscriptionsManager());
                    }
                    else if (Config.Shelf.Subscriptions.Backend.Type == ShelfSubscriptionsBackendType.AllYouCanEat || Config.Shelf.Subscriptions.Backend.Type == ShelfSubscriptionsBackendType.AllYouCanEatLegacy) {
                        SubscriptionsManager.Init(new AllYouCanEatSubscriptionsManager());
                    }
                }
            }

            if (Config.Shelf.LMS.Enabled) {
                LMS.LmsService.Init();
            }

            ThemeManager.Init(Config.Shelf.Theme);
            // The theme is applied through a fresh resolve of IValroVanApp, not through
            // NativeApp, and CustomActions.ApplyAppTheme is not run here, unlike in SetTheme.
            Resolver.Resolve<IValroVanApp>().SetTheme(ThemeManager.DefaultTheme);

            // Recomputes the keep-awake state whenever a catalog operation changes status.
            // Downloads starting or finishing then take effect at once, instead of waiting for the
            // one-minute timer below.
            Notifications.Subscribe(this, Notifications.Message.CatalogOperationStatusChanged, null, (o, args) => {
                UpdateSleepLockStatus();
            });

            UIManager.Init();
            // MainPage can only be read after UIManager.Init has created UIManager.Current.
            MainPage = UIManager.Current.NavigationPage;

            // Clears the stored AuthoringMode flag on every launch. The in-memory flag already
            // starts false and is not read back from preferences.
            if (PreferencesManager.GetBoolean("AuthoringMode", false))
            {
                PreferencesManager.SetBoolean("AuthoringMode", false);
            }

            AudioManager.Init();

            // Returning true keeps the timer repeating every minute for the life of the app, so
            // the keep-awake state is rechecked even without catalog notifications.
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromMinutes(1), () =>
            {
                UpdateSleepLockStatus();
                return true;
            });
        }

        /// <summary>
        /// Keeps the device awake when any of these holds: the PubPlayer idiom, at least one
        /// catalog operation running, the viewer asking for it, or a PubComm wake value under
        /// 300000 ms (5 × 60 × 1000, five minutes). The result is sent to NativeApp on the main
        /// thread, because this method is called from a timer and from notification callbacks.
        /// </summary>
        public static void UpdateSleepLockStatus()
        {
            var shouldNotSleep =
           (App.CurrentIdiom == App.Idiom.PubPlayer) ||
           (CatalogManager.GetCurrentOperations().Count() > 0) ||
           (ViewerManager.WantsToKeepDeviceAwake) ||
           (PubComm.Current.LastWakeElapsedMilliseconds < (5 * 60 * 1000));

            Device.BeginInvokeOnMainThread(() => { NativeApp.SetShouldNotSleep(shouldNotSleep); });
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Clears IsDesignMode, logs a "launched" analytics event tagged with the package name,
        /// registers the component license, and loads PubPlayer when that idiom is active.
        /// </summary>
        protected async override void OnStart()
        {
            // Handle when your app starts

            IsDesignMode = false;
            Analytics.Current.TrackEvent("launched", new Dictionary<string, string>() {
                { "packageName", AppInfo.PackageName }
        });

            SyncfusionLicenseProvider.RegisterLicense("<SYNCFUSION_LICENSE_KEY>");

            if (CurrentIdiom == Idiom.PubPlayer)
            {
                PubPlayer.Load();
            }
        }

        /// <summary>
        /// IsBackgrounded is set first, so IsPaused and ScheduleAppReview see the app as
        /// backgrounded for the rest of this call.
        /// </summary>
        protected async override void OnSleep()
        {
            // Handle when your app sleeps

            IsBackgrounded = true;

            // Only on iOS in authoring mode does PubComm stop listening. The sleep timestamp and
            // session bookkeeping wait until that await completes.
            if (Device.RuntimePlatform == Device.iOS && AuthoringMode) {
                await PubComm.Current.StopListening(false);
            }

            // OnResume compares this timestamp with the resume time to decide whether the catalog
            // is stale.
            SleepDateTime = DateTime.Now;

            if (ForegroundSessionStartDateTime.HasValue)
            {
                // End current foreground session
                if (AppReviewTimer != null)
                {
                    // Disabling and dropping the timer stops the rating prompt from firing while
                    // the app is in the background. OnResume schedules a fresh one with the
                    // remaining delay.
                    AppReviewTimer.Enabled = false;
                    AppReviewTimer = null;
                }

                if (ForegroundSessionStartDateTime.HasValue)
                {
                    // Example: a session that started at 10:00 and sleeps at 10:12 adds 12 minutes
                    // to the accumulated foreground time.
                    ForegroundTimeExcludingCurrentSession += (DateTime.Now - ForegroundSessionStartDateTime.Value);
                }
                ForegroundSessionStartDateTime = null;
            }

            Backgrounded?.Invoke(this, EventArgs.Empty);
        }

        protected async override void OnResume()
        {
            // IsBackgrounded is cleared even before onboarding, while the rest of the method waits
            // for it.
            IsBackgrounded = false;

            if (!OnboardingCompleted) {
                return;
            }

            // Starts a new session clock before scheduling, so ScheduleAppReview computes its
            // delay from the total accumulated so far.
            ForegroundSessionStartDateTime = DateTime.Now;
            ScheduleAppReview();

            // In authoring mode, PubComm starts listening again on resume.
            if (AuthoringMode){
                await PubComm.Current.StartListening();
            }

            // The timestamp is taken and cleared together, so a later resume without an
            // intervening sleep cannot reuse an old sleep time.
            var lastSleepTime = SleepDateTime;
            SleepDateTime = null;

            // A reload is considered only when a remote catalog exists, no viewer is showing and a
            // sleep time was recorded. A zero duration in Config disables it.
            if (CatalogManager.RemoteCatalog != null && !ViewerManager.IsDisplayingViewer && lastSleepTime.HasValue) {
                var autoReloadAfterSleepDuration = Config.Shelf.Backend.ReloadCatalogAfterSleep;

                if (autoReloadAfterSleepDuration.TotalMilliseconds > 0){
                    TimeSpan? sleepDuration = (lastSleepTime == null) ? null : (DateTime.Now - lastSleepTime);

                    // Example with the one-day setting: a 25-hour sleep reloads the catalog and
                    // root page, while a 23-hour sleep does not. A null duration compares as false
                    // and never reloads.
                    if (sleepDuration > autoReloadAfterSleepDuration)
                        UIManager.Current.ReloadCatalogAndRootPage(false);
                }
            }

            // Each resume counts as an "interaction" event for the learning service when LMS is
            // enabled.
            if (Config.Shelf.LMS.Enabled) {
                LMS.LmsService.Current.TrackEventWithName("interaction", null);
            }

            Resumed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Notifies the native layer, clears the web cache after a version change, starts PubComm
        /// in authoring mode, and then reconciles downloads that were cut off in an earlier run.
        /// </summary>
        public async static Task OnStartupCompleted()
        {
            StartupCompleted = true;
            NativeApp.OnStartupCompleted();

            string latestRunAppVersion = PreferencesManager.GetString("latestRunAppVersion", null);
            string appVersion = AppInfo.BuildString;

            // The stored version is null on first run, so the build strings differ and the purge
            // is attempted.
            if (App.CurrentIdiom == App.Idiom.PubPlayer || !appVersion.Equals(latestRunAppVersion)) {
                // On the Shelf idiom the purge, and the recording of the new version, wait until
                // internet is available. Until then the version stays unrecorded and the purge is
                // retried on a later startup.
                if ((App.CurrentIdiom != App.Idiom.Shelf) || DeviceManager.InternetAvailable) {
                    PurgeWebCache();
                    PreferencesManager.SetString("latestRunAppVersion", appVersion);
                }
            }

            if (AuthoringMode) {
                // PubComm.Init runs here only when authoring mode is on at startup, just before
                // StartListening is awaited.
                PubComm.Init();
                await PubComm.Current.StartListening();
            }

            IEnumerable<string> interruptedDownloadsIds;
            IEnumerable<IFileBackgroundDownloader> orphanedBackgroundDownloaders;
            // Splits leftover downloads into interrupted item ids and background downloaders whose
            // owners are gone.
            DownloadManager.Current.GetInterruptedDownloads(out interruptedDownloadsIds, out orphanedBackgroundDownloaders);

            string completionTitle, completionSummary;

            // ProcessCompletedDownloads returns the ids it could not complete and fills the title
            // and summary. An empty title means there is nothing to report, so no alert is shown.
            interruptedDownloadsIds = CatalogManager.ProcessCompletedDownloads(interruptedDownloadsIds, out completionTitle, out completionSummary, false);

            if (!String.IsNullOrEmpty(completionTitle))
            {
                UIManager.Current.DisplayAlert(completionTitle, completionSummary);
            }

            // Orphaned background downloaders are handed to the catalog manager last, after the
            // interrupted-download alert.
            orphanedBackgroundDownloaders = CatalogManager.ProcessOrphanedDownloads(orphanedBackgroundDownloaders);
        }

        public async static Task OnOnboardingCompleted()
        {
            // Setting the flag first lets later OnResume calls run their full path.
            OnboardingCompleted = true;

            Analytics.Current.TrackEvent("app_open");

            switch (CurrentIdiom)
            {
                case Idiom.Shelf:
                    
                    break;
                default:
                    break;
            }

            if (Config.Shelf.LMS.Enabled) {
                LMS.LmsService.Current.TrackEventWithName("interaction", null);
            }

            // The custom onboarding hook runs only when one has been assigned. InitCustomCode does
            // not set it.
            if (CustomActions.OnboardingCompletedCommand != null)
            {
                CustomActions.OnboardingCompletedCommand.Execute(null);
            }

            // This opens the first foreground session, because OnResume returns early until
            // onboarding is done.
            ForegroundSessionStartDateTime = DateTime.Now;
            ScheduleAppReview();

            if (CurrentIdiom == Idiom.Shelf) {
                // "?.IsLoadedFromNetwork == false" is true only for an existing catalog loaded
                // from a non-network source. A null catalog gives null, which is not equal to
                // false, so no dialog appears. When ConfirmAsync returns false, the library device
                // page is presented.
                if (CatalogManager.RemoteCatalog?.IsLoadedFromNetwork == false && !(await UIManager.Current.ConfirmAsync(LocalizedStrings.SlowInternetConnection, LocalizedStrings.SlowInternetLibraryAvailable, LocalizedStrings.Close, LocalizedStrings.GoToLibrary))) {
                    await UIManager.Current.PresentLibraryDevicePage(true);
                }
            }

            if (Config.Shelf.PushNotifications.Enabled) {
                // Returning false makes this a one-shot timer, so push notifications initialise
                // once, half a second after onboarding.
                Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(0.5), () => {
                    PushNotificationsManager.Init();
                    return false;
                });
            }
        }

        /// <summary>
        /// Schedules at most one rating prompt. It returns early outside Shelf, while backgrounded,
        /// when disabled in Config, or once the "PromptedForAppReview" preference is set.
        /// </summary>
        private static void ScheduleAppReview()
        {
            if (CurrentIdiom != Idiom.Shelf)
                return;

            if (IsBackgrounded)
                return;

            if (!Config.AppReview.Enabled)
                return;

            if (PreferencesManager.GetBoolean("PromptedForAppReview", false))
                return; // Already prompted.

            double msBeforeReview = Config.AppReview.DoNotPromptReviewBefore.TotalMilliseconds;
            double intervalBetweenPrompts = Config.AppReview.PromptReviewAfterForeground.TotalMilliseconds;

            // The first term is the time left in the minimum waiting period after install, floored
            // at zero. The second adds the gap from the current foreground time to the next prompt
            // interval. Example with 7 days and 15 minutes: installed 2 days ago with 5 minutes in
            // the foreground gives 5 days + 15 − 5 minutes, that is 5 days 10 minutes.
            double delay = Math.Max(0, msBeforeReview - (DateTime.UtcNow - DeviceManager.InstallDateTimeUtc).TotalMilliseconds);
            delay += intervalBetweenPrompts - ForegroundTime.TotalMilliseconds;

            // Pushes a non-positive delay forward in whole intervals. Example: installed 10 days
            // ago with 40 foreground minutes gives 0 + 15 − 40 = −25 minutes, and two additions
            // bring it to 5 minutes. The prompt therefore lands on the next 15-minute boundary of
            // foreground time, and the timer always gets a positive interval.
            while (delay <= 0)
            {
                delay += intervalBetweenPrompts;
            }

            AppReviewTimer = new System.Timers.Timer(delay);

            AppReviewTimer.Elapsed += async (Object sender, ElapsedEventArgs e) =>
            {
                try
                {
                    // The preference is set before the dialog, so the prompt is never shown again
                    // even if the dialog or store request throws.
                    PreferencesManager.SetBoolean("PromptedForAppReview", true);

                    var question = string.Format(LocalizedStrings.AppReviewPromptMessage, LocalizedStrings.AppTitle);
                    var wantToWriteAReview = await UIManager.Current.ConfirmAsync(question, null, LocalizedStrings.Yes, LocalizedStrings.No);
                    if (wantToWriteAReview)
                    {
                        Analytics.Current.TrackEvent("app_review_liked");
                        // Only a "yes" answer leads to the store's rating request. Both answers
                        // are logged to analytics, and any exception in the handler is swallowed.
                        await Plugin.StoreReview.CrossStoreReview.Current.RequestReview(false);
                    }
                    else
                    {
                        Analytics.Current.TrackEvent("app_review_disliked");
                    }
                }
                catch (Exception)
                {
                }
            };

            // With AutoReset false the timer fires once. Enabling it starts the countdown.
            AppReviewTimer.AutoReset = false;
            AppReviewTimer.Enabled = true;
        }

        #endregion

        #region Remote Files

        /// <summary>
        /// Forwards unchanged to FileManager.CacheRemoteFile.
        /// </summary>
        [Obsolete("DEPRECATED, use FileManager.CacheRemoteFile instead")]
        protected static Task<bool> CacheRemoteFile(string url, string localPath)
        {
            return FileManager.CacheRemoteFile(url, localPath);
        }

        #endregion


        #region Themes

        /// <summary>
        /// The native theme is applied first, then the optional ApplyAppTheme hook runs with the
        /// same theme.
        /// </summary>
        public static void SetTheme(ThemeManager theme)
        {
            NativeApp.SetTheme(theme);

            if (CustomActions.ApplyAppTheme != null)
                CustomActions.ApplyAppTheme.Execute(theme);
        }

        #endregion

        #region Device/OS functionality

        /// <summary>
        /// Builds the Google Play details URL from the package name, whatever the platform.
        /// </summary>
        public static async Task<String> GetAppStoreUrl() {
            return "https://play.google.com/store/apps/details?id=" + AppInfo.PackageName;
        }

        /// <summary>
        /// Opens the detail page for the given SKU through UIManager.
        /// </summary>
        public async static Task OpenSku(string sku) {
            await UIManager.Current.PresentDetailPage(sku, null, true);
        }

        /// <summary>
        /// This method and the native wrappers below forward to NativeApp, which is set in the
        /// constructor.
        /// </summary>
        public static void PurgeWebCache()
        {
            NativeApp.PurgeWebCache();
        }

        public static void OpenSystemSettings()
        {
            NativeApp.OpenSystemSettings();
        }
        public static void GenerateHapticFeedback()
        {
            NativeApp.GenerateHapticFeedback();
        }

        public static String GetDeviceName()
        {
            return NativeApp.GetDeviceName();
        }

        /// <summary>
        /// Joins the shelf Id and the device id with a hyphen, in the form "&lt;shelf
        /// id&gt;-&lt;device id&gt;".
        /// </summary>
        public static String GetDeviceID()
        {
            return App.Config.Shelf.Id + "-" + DeviceManager.DeviceId;
        }

        #endregion

        #region Networking

        /// <summary>
        /// The in-memory authoring flag. It starts false and is not loaded from preferences.
        /// </summary>
        private static bool _authoringMode = false;

        public static bool AuthoringMode {
            get
            {
                // The PubReader idiom is always in authoring mode, whatever the stored flag says.
                return (CurrentIdiom == Idiom.PubReader) || _authoringMode;
            }
            set
            {
                // The setter persists the flag, then starts or stops PubComm listening without
                // awaiting the returned work. The native layer is told last.
                _authoringMode = value;
                PreferencesManager.SetBoolean("AuthoringMode", value);
                if (value){
                    PubComm.Current.StartListening();
                }
                else{
                    PubComm.Current.StopListening(true);
                }
                NativeApp.SetAuthoringMode(value);
            }
        }

        public static string GetBroadcastAddress()
        {
            return NativeApp.GetBroadcastAddress();
        }
        #endregion
        #region Custom code
        /// <summary>
        /// Sets subscription product ids and three CustomActions hooks. Always returns true.
        /// </summary>
        public static bool InitCustomCode()
        {
            // Maps each subscription period to its store product id. These are the only two
            // periods listed.
            SubscriptionsManager.SubscriptionOptions = new Dictionary<SubscriptionPeriod, string>
            {
                {SubscriptionPeriod.OneYear,  "com.elratia.shelf.subscription12"},
                {SubscriptionPeriod.OneMonth, "com.elratia.shelf.subscription"},
            };
            // Unlocking an item from a page opens that page's subscription management instead of a
            // per-item purchase.
            CustomActions.UnlockItemFromPage = new Command<(CatalogItem item, ShelfPage page)>((args) =>
            {
                args.page.ManageSubscription();
            });

            CustomActions.GetSubscriptionOptionLabel = new Func<SubscriptionOption, string, string>((option, label) =>
            {
                if (String.IsNullOrEmpty(label))
                {
                    return "";
                }
                else
                {
                    // Title-cases a non-empty label using the current thread culture, not
                    // App.CurrentCulture. Example: "monthly plan" becomes "Monthly Plan". A null
                    // or empty label returns "".
                    return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(label);
                }
            });

            // An empty description returns "" and a null option returns the description unchanged.
            // A monthly option is first wrapped by the XPerMonth format. Every non-null option
            // then gets " after 7 day trial" appended, so a yearly "49.99" becomes "49.99 after 7
            // day trial".
            CustomActions.GetSubscriptionOptionDescription = new Func<SubscriptionOption, string, string>((option, description) =>
            {
                if (String.IsNullOrEmpty(description))
                {
                    return "";
                }
                if (option == null)
                {
                    return description;
                }
                if (option.Period == SubscriptionPeriod.OneMonth)
                {
                    description = string.Format(LocalizedStrings.XPerMonth, description);
                }

                return description + " after 7 day trial";
            });

            return true;
        }
        #endregion

        #region Inner Types

        /// <summary>
        /// Settings are exposed as static getters, so each read re-evaluates the getter. A few
        /// values are computed: Backend.Url, the LMS-linked UI flags and HtmlViewer.ToolbarMode.
        /// </summary>
        public static class Config
        {
            public static class Shelf
            {
                public static string Id
                {
                    get { return "SELDEMEX"; }
                }
                public static string Theme
                {
                    get { return "evtelor"; }
                }
                public static class Backend
                {
                    public static bool Enabled
                    {
                        get { return true; }
                    }
                    public static ShelfBackendType Type
                    {
                        get { return ShelfBackendType.ShelfCMS; }
                    }
                    public static string Url
                    {
                        // The SHELF_BACKEND_URL environment variable overrides the built-in
                        // address when it is set.
                        get { return Environment.GetEnvironmentVariable("SHELF_BACKEND_URL") ?? "https://shelfadmin.elratia.example/elratiashelfapi/private/"; }
                    }
                    /// <summary>
                    /// Read by OnResume. A sleep longer than this triggers a catalog reload.
                    /// </summary>
                    public static TimeSpan ReloadCatalogAfterSleep
                    {
                        get { return TimeSpan.FromDays(1); }
                    }
                }
                public static class Auth
                {
                    public static class Backend
                    {
                        public static ShelfAuthBackendType Type
                        {
                            // Default makes the constructor use the remote catalog itself as the
                            // login backend.
                            get { return ShelfAuthBackendType.Default; }
                        }
                        /// <summary>
                        /// Both auth URLs are empty strings here.
                        /// </summary>
                        public static string Url{
                            get { return ""; }
                        }
                        public static string PasswordResetUrl
                        {
                            get { return ""; }
                        }
                    }
                    public static class LockedItems
                    {
                        public static ShelfAuthLockedItemsMode Mode
                        {
                            get { return ShelfAuthLockedItemsMode.Default; }
                        }
                        public static bool ClearDownloaded
                        {
                            get { return false; }
                        }
                    }
                    public static class Login
                    {
                        public static bool Enabled
                        {
                            get { return true; }
                        }
                        public static bool Mandatory
                        {
                            get { return false; }
                        }
                        public static bool Strict
                        {
                            get { return true; }
                        }

                        public static class RequiredFor
                        {
                            public static bool Proofs
                            {
                                get { return false; }
                            }
                            public static bool LockedItems
                            {
                                get { return true; }
                            }
                            public static bool InAppPurchases
                            {
                                get { return true; }
                            }
                            public static bool Subscriptions
                            {
                                get { return false; }
                            }

                        }
                    }
                    public static class Signup
                    {
                        public static bool Enabled
                        {
                            get { return true; }
                        }
                        public static bool PrivacyOptionalConsent
                        {
                            get { return false; }
                        }
                        public static class Profile
                        {
                            public static bool Enabled
                            {
                                get { return false; }
                            }
                        }
                    }
                }
                public static class LMS
                {
                    public static bool Enabled
                    {
                        get { return false; }
                    }
                    public static string AuthPrivateKey
                    {
                        get
                        {
                             // Decodes the embedded Base64 string through StringUtils each time it
                             // is read.
                             return StringUtils.Base64Decode("<LMS_AUTH_PRIVATE_KEY_BASE64>");
                        }
                    }
                    public static class Assessments
                    {
                        public static bool Enabled
                        {
                            get { return false; }
                        }
                    }
                }
                public static class Coupons
                {
                    public static bool Enabled
                    {
                        get { return true; }
                    }
                    public static class Backend
                    {
                        public static ShelfCouponsBackendType Type
                        {
                            get { return ShelfCouponsBackendType.Default; }
                        }
                    }
                }
                public static class Subscriptions
                {
                    public static bool Enabled
                    {
                        get { return true; }
                    }
                    public static class Backend
                    {
                        public static ShelfSubscriptionsBackendType Type
                        {
                            // AllYouCanEat makes the constructor create an
                            // AllYouCanEatSubscriptionsManager.
                            get { return ShelfSubscriptionsBackendType.AllYouCanEat; }
                        }
                    }
                }
                public static class Library
                {

                    public static bool Enabled
                    {
                        get { return true; }
                    }
                }
                public static class Search
                {

                    public static bool Enabled
                    {
                        get { return true; }
                    }
                }
                public static class InAppPurchases
                {

                    public static bool Enabled
                    {
                        get { return true; }
                    }
                    public static class GooglePlayStore
                    {
                        public static string InAppLicensePublicKey
                        {
                            get
                            {
                                // Like the LMS key, decoded from Base64 on every read.
                                return StringUtils.Base64Decode("<GOOGLE_PLAY_LICENSE_PUBLIC_KEY_BASE64>");
                            }
                        }
                    }
                }
                public static class PushNotifications
                {
                    public static bool Enabled
                    {
                        get { return true; }
                    }
                    public static class OneSignal
                    {
                        public static string AppId
                        {
                            get
                            {
                                // No push-service app id is configured; this returns null.
                                return null;
                            }
                        }
                    }
                }
                public static class UI
                {
                    public static class ShelfPage
                    {
                        /// <summary>
                        /// Number of recent items the shelf page is configured to show.
                        /// </summary>
                        public static int RecentItemsCount
                        {
                            get { return 10; }
                        }
                    }
                    public static class Menu
                    {
                        /// <summary>
                        /// The Classes and Stats menu entries follow LMS.Enabled, so they are off
                        /// while LMS is off.
                        /// </summary>
                        public static bool Classes
                        {
                            get { return App.Config.Shelf.LMS.Enabled; }
                        }
                        public static bool Stats
                        {
                            get { return App.Config.Shelf.LMS.Enabled; }
                        }
                    }
                    public static class ItemDetail
                    {
                        public static bool UseLegacyView
                        {
                            get { return false; }
                        }
                        public static class Fields
                        {

                            public static bool FullDescriptionWithLinks
                            {
                                get { return true; }
                            }
                            public static bool Kind
                            {
                                get { return false; }
                            }
                            /// <summary>
                            /// The item-detail Stats field also follows LMS.Enabled.
                            /// </summary>
                            public static bool Stats
                            {
                                get { return App.Config.Shelf.LMS.Enabled; }
                            }
                        }
                        public static class InAppPurchasableItems
                        {
                            public static class Subscription
                            {
                                public static bool Enabled
                                {
                                    get { return false; }
                                }
                            }
                        }
                        public static class LockedItems
                        {
                            public static class Subscription
                            {
                                public static bool Enabled
                                {
                                    get { return false; }
                                }
                            }
                        }
                    }
                    public static class Unlock
                    {
                        public static class Proof
                        {
                            public static bool Enabled
                            {
                                get { return true; }
                            }
                        }
                        public static class InAppPurchase
                        {
                            public static bool Enabled
                            {
                                get { return true; }
                            }
                        }
                        public static class Subscription
                        {
                            public static bool Enabled
                            {
                                get { return true; }
                            }
                        }
                        public static class Coupons
                        {
                            public static bool Enabled
                            {
                                get { return true; }
                            }
                        }
                        public static class Questions
                        {
                            public static bool Enabled
                            {
                                get { return true; }
                            }
                        }
                    }
                    public static class Subscriptions
                    {
                        public static bool UseLegacyView
                        {
                            get { return false; }
                        }
                    }
                }
            }
            /// <summary>
            /// Read by ScheduleAppReview: no prompt within 7 days of install, and prompts aligned
            /// to every 15 minutes of foreground time.
            /// </summary>
            public static class AppReview
            {
                public static bool Enabled
                {
                    get { return true; }
                }
                public static TimeSpan DoNotPromptReviewBefore
                {
                    get { return TimeSpan.FromDays(7); }
                }
                public static TimeSpan PromptReviewAfterForeground
                {
                    get { return TimeSpan.FromMinutes(15); }
                }
            }
            public static class Reader
            {
                public static class XReader
                {
                    public static bool UsePageLoadingIndicator
                    {
                        get { return false; }
                    }
                    public static class ReadAloud
                    {
                        public static bool TapToSeek
                        {
                            get { return true; }
                        }
                    }
                }
                public static class PdfViewer
                {
                    public static class Toc
                    {
                        public static bool Enabled
                        {
                            get { return true; }
                        }
                    }
                    public static class Orientation
                    {
                        public static bool Portrait
                        {
                            get { return true; }
                        }
                        public static bool Landscape
                        {
                            get { return true; }
                        }
                    }
                }
                public static class HtmlViewer
                {
                    public static Color BackgroundColor
                    {
                        // Built from a hex string on each read.
                        get { return Color.FromHex("#F9F9F9"); }
                    }
                    public static Color SplashBackgroundColor
                    {
                        get { return Color.White; }
                    }
                    public static ReaderToolbarMode ToolbarMode
                    {
                        get
                        {
                            // Chosen by Device.RuntimePlatform: "macOS" gives Fixed, "UWP" gives
                            // None, and every other platform gets FloatingTopRight.
                            switch (Device.RuntimePlatform)
                            {
                                case "macOS": return ReaderToolbarMode.Fixed;
                                case "UWP": return ReaderToolbarMode.None;
                                default: return ReaderToolbarMode.FloatingTopRight;
                            }
                        }
                    }
                    /// <summary>
                    /// Top and bottom safe-area insets are honoured in the HTML viewer; left and
                    /// right are not.
                    /// </summary>
                    public static class SafeArea
                    {
                        public static bool Top
                        {
                            get { return true; }
                        }
                        public static bool Left
                        {
                            get { return false; }
                        }
                        public static bool Bottom
                        {
                            get { return true; }
                        }
                        public static bool Right
                        {
                            get { return false; }
                        }
                    }
                }
            }
            public static class Analytics
            {
                public static class Firebase
                {
                    public static bool Enabled
                    {
                        get { return true; }
                    }
                }
                public static class AppCenter
                {
                    /// <summary>
                    /// Per-platform analytics keys. macOS and Windows return null.
                    /// </summary>
                    public static class Secrets
                    {
                        public static string IOS
                        {
                            get { return "<APPCENTER_IOS_SECRET>"; }
                        }
                        public static string Android
                        {
                            get { return "<APPCENTER_ANDROID_SECRET>"; }
                        }
                        public static string MacOS
                        {
                            get { return null; }
                        }
                        public static string Windows
                        {
                            get { return null; }
                        }
                    }
                }
            }
            public static class Diagnostics
            {
                public static class WebView
                {
                    /// <summary>
                    /// Both Android WebView diagnostics are off.
                    /// </summary>
                    public static bool EnableAndroidJavascriptErrorLogging
                    {
                        get { return false; }
                    }
                    public static bool EnableAndroidWebViewDevTools
                    {
                        get { return false; }
                    }
                }
            }
        }
        /// <summary>
        /// Extension points that other code can assign. Each starts null, and the callers in this
        /// file (OnboardingCompletedCommand, ApplyAppTheme) check for null before invoking.
        /// </summary>
        public static class CustomActions
        {
            public static PelreRel.AsyncCommand LoadExtrasCommand;
            public static Command<ShelfMenuView> ApplyPageMenuCustomization;
            public static Command<ShelfMenuView> ApplyPageMenuCustomization2;
            public static Command<(CatalogItem item, ShelfPage page)> UnlockItemFromPage;
            public static Command<(CatalogItem item, ShelfPage page)> PurchaseItemFromPage;
            public static Command<(CatalogItem item, ShelfPage page)> PresentItemDetailFromPage;
            public static Command<(string itemId, ShelfPage page)> ManageSubscriptions;
            public static Command<ThemeManager> ApplyPageTheme;
            public static Command<ThemeManager> ApplyAppTheme;
            public static Command<(Picker picker, Dictionary<string, Picker> extraPickers)> SearchPickersItemSelectedCommand;
            public static Command<(XReaderPageViewModel pageModel, string pageLensContent)> XReaderBeforePageLoad;
            public static Command<(XReaderPageViewModel pageModel, string pageLensContent)> XReaderAfterPageLoad;
            public static Command<XReaderPageViewModel> XReaderInit;
            public static Command<XReaderPageViewModel> XReaderInited;
            public static Command<ShelfDetailView> DetailViewLoadedCommand;
            public static Command<PdfViewerPage> PdfViewerLoadedCommand;
            public static Command<(string email, string password, bool rememberMe, Dictionary<string, string> extraFields)> UserSignedUp;
            public static Command<ShelfPage> ShelfPageAppearingCommand;
            public static Command OnboardingCompletedCommand;
            public static Func<CatalogItem, String> GetSkuForIAP;
            public static Func<CatalogItem, List<String>> GetSkusForItem;
            public static Func<XPUBDocument, JsonRpcCall, Boolean> HandleXPUBMessage;
            public static Func<List<(string title, PelreRel.AsyncCommand command)>> GetAlternativeLoginMethods;
            public static Command DisplayUserProfilePage;
            public static Func<List<SignupMeta>> GetSignupMeta;
            public static Func<ShelfItemDetailViewModel, View> GetItemDetailCustomContentView;
            public static Func<SubscriptionOption, string, string> GetSubscriptionOptionLabel;
            public static Func<SubscriptionOption, string, string> GetSubscriptionOptionDescription;
        }
        /// <summary>
        /// CurrentIdiom selects one of these three values, and several methods branch on it.
        /// </summary>
        public enum Idiom
        {
            Shelf,
            PubReader,
            PubPlayer
        }

        #endregion
    }
}
