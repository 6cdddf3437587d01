
/*
 * Declares platform services that shared code calls: sleep prevention, theming, web cache purging,
 * system settings, haptics, timing, device name, authoring mode, broadcast address and system
 * version checks.
 */
namespace ValroVan
{
    public interface IValroVanApp
    {
        void SetShouldNotSleep(bool shouldNotSleep);
        void OnStartupCompleted();
        void SetTheme(ThemeManager Theme);
        void PurgeWebCache();
        void OpenSystemSettings();
        void GenerateHapticFeedback();
        long GetElapsedMilliseconds();
        string GetDeviceName();
        void SetAuthoringMode(bool value);
        string GetBroadcastAddress();
        bool CheckSystemVersion(int major, int minor, int bug);
    }
}
