/*
 * Saves, reads and clears web-view storage data through viewer preferences. Local storage is kept
 * under the shared "*" item for all items, while IndexedDB and native storage are kept per item.
 * Reading also moves a local-storage value left in an older plain preference into the viewer
 * preference.
 */
using System.Text;

namespace ValroVan
{
    public static class WebViewBasedViewersUtils
    {
        public static void SetSavedUserData(string itemId, string localStorageData, string indexedDbData, string nativeStorageData)
        {
            // The itemId is not used for local storage, so each save overwrites the one value
            // shared by all items.
            ViewerManager.SetViewerPreference("*", "WebViewLocalStorage", localStorageData);
            ViewerManager.SetViewerPreference(itemId, "WebViewIndexedDB", indexedDbData);
            ViewerManager.SetViewerPreference(itemId, "WebViewNativeStorage", nativeStorageData);
        }

        public static (string localStorageData, string indexedDbData, string nativeStorageData) GetSavedUserData(string itemId)
        {
            var localStorageData = ViewerManager.GetViewerPreference("*", "WebViewLocalStorage");
            // The move happens only when the viewer preference is empty; the old key is then
            // removed, so it runs once.
            if (string.IsNullOrEmpty(localStorageData))
            {
                var oldLocalStorageData = PreferencesManager.GetString("WebViewLocalStorage", null);
                if (!string.IsNullOrEmpty(oldLocalStorageData))
                {
                    ViewerManager.SetViewerPreference("*", "WebViewLocalStorage", oldLocalStorageData);
                    localStorageData = oldLocalStorageData;

                    PreferencesManager.RemoveKey("WebViewLocalStorage");
                }
            }
            // Empty values are returned as null, so callers can tell "nothing saved" by null
            // alone.
            if (string.IsNullOrEmpty(localStorageData)) localStorageData = null;

            var indexedDbData = ViewerManager.GetViewerPreference(itemId, "WebViewIndexedDB");
            if (string.IsNullOrEmpty(indexedDbData)) indexedDbData = null;

            var nativeStorageData = ViewerManager.GetViewerPreference(itemId, "WebViewNativeStorage");
            if (string.IsNullOrEmpty(nativeStorageData)) nativeStorageData = null;

            return (localStorageData, indexedDbData, nativeStorageData);
        }

        public static void ClearSavedUserData(bool clearLocalStorage, bool clearIndexedDb, string itemId = null)
        {
            if (clearLocalStorage)
            {
                // Clears the older preference key as well, so a later read cannot move stale data
                // back.
                PreferencesManager.RemoveKey("WebViewLocalStorage");
                ViewerManager.ClearViewerPreferencesKey("WebViewLocalStorage");
            }

            if (clearIndexedDb)
            {
                // Without an itemId, IndexedDB data is cleared for every item. With one, an empty
                // string is written, which GetSavedUserData returns as null.
                if (string.IsNullOrEmpty(itemId))
                {
                    ViewerManager.ClearViewerPreferencesKey("WebViewIndexedDB");
                }
                else
                {
                    ViewerManager.SetViewerPreference(itemId, "WebViewIndexedDB", "");
                }
            }
        }
    }
}
