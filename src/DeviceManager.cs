/*
 * Android implementation of device helpers. It locks screen orientation on the main activity,
 * toggles immersive system-UI flags, keeps a per-install GUID in shared preferences and a
 * first-launch UTC timestamp in Essentials preferences, and reports connectivity, Wi-Fi SSID,
 * screen size in points and rotation. Orientation has two layers: a generic policy and a temporary
 * override, and the public properties read the override first. Init has to run at startup so that
 * rotation changes raise ScreenOrientationChanged and the install time is recorded; without it,
 * InstallDateTimeUtc reports the current time.
 */
using Xamarin.Forms;
using Xamarin.Essentials;
using System;

using Android.OS;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Media;
using Xamarin.Forms.Platform.Android;
using Android.Provider;
using Android.Content.PM;
using Android.Net.Wifi;
using XLabs.Ioc;
using System.Linq;
using ValroVan.Droid;

namespace ValroVan
{
    public static class DeviceManager
    {
        /// <summary>
        /// Baseline orientation policy, restored whenever the temporary override is cleared; both
        /// true means unrestricted.
        /// </summary>
        static bool GenericPortraitOrientationSupport = true;
        static bool GenericLandscapeOrientationSupport = true;
        static bool? TemporaryPortraitOrientationSupport = null;
        static bool? TemporaryLandscapeOrientationSupport = null;
        #pragma warning disable 414
        /// <summary>
        /// Rotation that last raised ScreenOrientationChanged. It starts as null, so the first
        /// rotation compared against it always counts as a change.
        /// </summary>
        static DisplayRotation? LastKnownScreenRotation = null;
        #pragma warning restore 414

        static string _deviceId;
        const string installDateTimePreferenceKey = "installDateTimeUtc";

        /// <summary>
        /// Reads the GUID from a private preferences file named after the package. On first use it
        /// generates and stores one, so later launches return the same value; after that, the
        /// static cache answers without touching preferences.
        /// </summary>
        static string GetDeviceIdImpl()
        {
            if (!String.IsNullOrEmpty(_deviceId))
                return _deviceId;
            
            string prefsName = MainApplication.AppContext.PackageName + ".prefs";
            ISharedPreferences preferences = Android.App.Application.Context.GetSharedPreferences(prefsName, FileCreationMode.Private);
            string installGuid = preferences.GetString("InstallGuidValue", String.Empty);
            
            // When the value is missing or empty, a GUID is created and saved with Commit, which
            // writes synchronously, so it is on disk before it is cached and returned.
            if (String.IsNullOrEmpty(installGuid))
            {
                installGuid = Guid.NewGuid().ToString();
                ISharedPreferencesEditor editor = Android.App.Application.Context.GetSharedPreferences(prefsName, FileCreationMode.Private).Edit();
                editor.PutString("InstallGuidValue", installGuid);
                editor.Commit();
            }

            _deviceId = installGuid;
            return _deviceId;
        }

        /// <summary>
        /// Null-conditional access covers a missing manager or missing connection info, and any
        /// exception is swallowed, so callers get null rather than an error.
        /// </summary>
        static string GetWifiSsidImpl()
        {
            try
            {
                WifiManager wifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(Context.WifiService);
                return wifiManager?.ConnectionInfo?.SSID;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the two flags to the main activity's requested orientation. Portrait-only locks
        /// phones to fixed portrait but gives other idioms sensor portrait (both portrait
        /// directions). Landscape-only uses sensor landscape. Both true, and also both false, fall
        /// to Unspecified, which leaves rotation to the system.
        /// </summary>
        static void SetSupportedInterfaceOrientationsImpl(bool allowPortrait, bool allowLandscape)
        {
            var mainActivity = Resolver.Resolve(typeof(FormsAppCompatActivity)) as Activity;

            if (allowPortrait && !allowLandscape)
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    mainActivity.RequestedOrientation = ScreenOrientation.Portrait;
                else
                    mainActivity.RequestedOrientation = ScreenOrientation.SensorPortrait;
            }
            else if (!allowPortrait && allowLandscape)
                mainActivity.RequestedOrientation = ScreenOrientation.SensorLandscape;
            // not restricted...
            else
                mainActivity.RequestedOrientation = ScreenOrientation.Unspecified;
        }

        /// <summary>
        /// Sets or clears fullscreen, hide-navigation, immersive and immersive-sticky together on
        /// the current activity's decor view, keeping every other system-UI bit as it was. Passing
        /// false brings the bars back without touching unrelated flags.
        /// </summary>
        public static void SetImmersiveMode(bool value)
        {
            var window = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window;
            var decorView = window.DecorView;
			var uiOptions = (int)decorView.SystemUiVisibility;
            var newUiOptions = uiOptions;

			if (value)
				newUiOptions |= (int)SystemUiFlags.Fullscreen;
			else
				newUiOptions &= ~(int)SystemUiFlags.Fullscreen;

			if (value)
				newUiOptions |= (int)SystemUiFlags.HideNavigation;
			else
				newUiOptions &= ~(int)SystemUiFlags.HideNavigation;

			if (value)
				newUiOptions |= (int)SystemUiFlags.Immersive;
			else
				newUiOptions &= ~(int)SystemUiFlags.Immersive;

			if (value)
				newUiOptions |= (int)SystemUiFlags.ImmersiveSticky;
			else
				newUiOptions &= ~(int)SystemUiFlags.ImmersiveSticky;
			
			decorView.SystemUiVisibility = (StatusBarVisibility)newUiOptions;
        }

        /// <summary>
        /// The override wins when it is set: generic true with temporary false yields false until
        /// the override is cleared.
        /// </summary>
        public static bool PortraitOrientationSupport
        {
            get { return TemporaryPortraitOrientationSupport ?? GenericPortraitOrientationSupport; }
        }

        public static bool LandscapeOrientationSupport
        {
            get { return TemporaryLandscapeOrientationSupport ?? GenericLandscapeOrientationSupport; }
        }

        /// <summary>
        /// Raised with a null sender and null arguments, and only when the rotation differs from
        /// the last one reported.
        /// </summary>
        public static event EventHandler ScreenOrientationChanged;

        /// <summary>
        /// The install timestamp is written only if none exists, so every later launch keeps the
        /// first value. It is stored in round-trip "O" format so it parses back exactly.
        /// </summary>
        public static void Init()
        {
            DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayInfoChanged;

            if (string.IsNullOrWhiteSpace(Preferences.Get(installDateTimePreferenceKey, (string)null)))
            {
                var installDateTime = DateTime.UtcNow.ToString("O");
                Preferences.Set(installDateTimePreferenceKey, installDateTime);
            }
        }

        public static string DeviceId
        {
            get { return GetDeviceIdImpl(); }
        }

        /// <summary>
        /// Parses with RoundtripKind so the stored UTC kind survives. A missing, blank or
        /// unparsable value yields DateTime.UtcNow, and so does any exception, which is also sent
        /// to analytics.
        /// </summary>
        public static DateTime InstallDateTimeUtc
        {
            get
            {
                var storedValue = Preferences.Get(installDateTimePreferenceKey, (string)null);
                try
                {
                    DateTime installDateTime;
                    if (string.IsNullOrWhiteSpace(storedValue) ||
                        !DateTime.TryParse(storedValue, null, System.Globalization.DateTimeStyles.RoundtripKind, out installDateTime))
                    {
                        return DateTime.UtcNow;
                    }
                    return installDateTime;
                }
                catch (Exception e)
                {
                    Analytics.Current.TrackError(e, null);
                    return DateTime.UtcNow;
                }
            }
        }

        public static bool InternetAvailable
        {
            get { return Connectivity.NetworkAccess == NetworkAccess.Internet; }
        }

        /// <summary>
        /// True only when internet is reachable and cellular is the single active profile; cellular
        /// plus Wi-Fi gives false.
        /// </summary>
        public static bool InternetAvailableViaCellular
        {
            get
            {
                return Connectivity.NetworkAccess == NetworkAccess.Internet &&
                       Connectivity.ConnectionProfiles.Count() == 1 &&
                       Connectivity.ConnectionProfiles.Contains(ConnectionProfile.Cellular);
            }
        }

        public static string WiFiSsid
        {
            get { return GetWifiSsidImpl(); }
        }

        /// <summary>
        /// Converts pixels to points by dividing by density and flooring. Example: 1080x2340 px at
        /// density 2.75 gives 1080/2.75 = 392.7, so 392; the max version gives 2340/2.75 = 850.9,
        /// so 850. Neither depends on orientation.
        /// </summary>
        public static int ScreenMinSidePoints
        {
            get
            {
                var displayInfo = DeviceDisplay.MainDisplayInfo;
                return Convert.ToInt32(Math.Floor(Math.Min(displayInfo.Width, displayInfo.Height) / displayInfo.Density));
            }
        }

        public static int ScreenMaxSidePoints
        {
            get
            {
                var displayInfo = DeviceDisplay.MainDisplayInfo;
                return Convert.ToInt32(Math.Floor(Math.Max(displayInfo.Width, displayInfo.Height) / displayInfo.Density));
            }
        }

        public static int ScreenWidthPoints
        {
            get
            {
                var displayInfo = DeviceDisplay.MainDisplayInfo;
                return Convert.ToInt32(Math.Floor(displayInfo.Width / displayInfo.Density));
            }
        }

        public static int ScreenHeightPoints
        {
            get
            {
                var displayInfo = DeviceDisplay.MainDisplayInfo;
                return Convert.ToInt32(Math.Floor(displayInfo.Height / displayInfo.Density));
            }
        }

        /// <summary>
        /// Stores the baseline and applies it at once, even while a temporary override is active.
        /// The public properties keep reporting the override until it is cleared.
        /// </summary>
        public static void SetGenericSupportedInterfaceOrientations(bool allowPortrait, bool allowLandscape)
        {
            GenericPortraitOrientationSupport = allowPortrait;
            GenericLandscapeOrientationSupport = allowLandscape;
            SetSupportedInterfaceOrientationsImpl(allowPortrait, allowLandscape);
        }

        public static void SetTemporarySupportedInterfaceOrientations(bool allowPortrait, bool allowLandscape)
        {
            TemporaryPortraitOrientationSupport = allowPortrait;
            TemporaryLandscapeOrientationSupport = allowLandscape;
            SetSupportedInterfaceOrientationsImpl(allowPortrait, allowLandscape);
        }

        public static void ClearTemporarySupportedInterfaceOrientations()
        {
            TemporaryPortraitOrientationSupport = null;
            TemporaryLandscapeOrientationSupport = null;
            SetSupportedInterfaceOrientationsImpl(GenericPortraitOrientationSupport, GenericLandscapeOrientationSupport);
        }

        /// <summary>
        /// Returns degrees, with Rotation270 reported as -90 rather than 270; any other value maps
        /// to 0.
        /// </summary>
        public static int GetScreenRotation()
        {
            switch (DeviceDisplay.MainDisplayInfo.Rotation)
            {
                case DisplayRotation.Rotation0:
                    return 0;
                case DisplayRotation.Rotation90:
                    return 90;
                case DisplayRotation.Rotation180:
                    return 180;
                case DisplayRotation.Rotation270:
                    return -90;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// With no subscribers it returns early and does not record the rotation, so the next
        /// comparison uses the value stored when the event was last raised.
        /// </summary>
        static void OnMainDisplayInfoChanged(object source, DisplayInfoChangedEventArgs e)
        {
            if (ScreenOrientationChanged == null)
                return;

            var rotation = DeviceDisplay.MainDisplayInfo.Rotation;
            // Skips display-info changes, such as size or density, that leave the rotation as it
            // was.
            if (rotation == LastKnownScreenRotation)
                return;

            LastKnownScreenRotation = DeviceDisplay.MainDisplayInfo.Rotation;
            ScreenOrientationChanged?.Invoke(null, null);
        }
    }
}
