/*
 * Tracks which walkthrough popups have been shown, using stored boolean preferences keyed by file
 * path. DisplayWalkthroughAsync closes any open popups, shows a WalkthroughPage and then sets the
 * flag for that path; when once is true, a path whose flag is already set is skipped.
 * ForgetDisplayedWalkthroughs clears the flags for the four named paths and for each entry in
 * CustomWalkthroughs so they can be shown again.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan
{
    public class WalkthroughsManager
    {
        public static readonly WalkthroughsManager Current = new WalkthroughsManager();
        /// <summary>
        /// Read only by ForgetDisplayedWalkthroughs, so a displayed path that is not listed here or
        /// in the named properties is never reset.
        /// </summary>
        public static readonly List<string> CustomWalkthroughs = new List<string> { };

        public static string Onboarding
        {
            get;
            set;
        }

        public static string Coupon
        {
            get;
            set;
        }

        public static string Library
        {
            get;
            set;
        }

        public static string Unlock
        {
            get;
            set;
        }

        private WalkthroughsManager()
        {
        }

        public async Task DisplayWalkthroughAsync(string path, bool once = true)
        {
            if (once && PreferencesManager.GetBoolean(GetDisplayedWalkthroughKey(path)))
                return;

            await UIManager.Current.PopAllPopups();

            var walkthroughPage = new WalkthroughPage(path, once);
            await walkthroughPage.PopUpAsync(true);

            // The flag is set even when once is false, so a forced display still counts as shown
            // for later calls with once true.
            PreferencesManager.SetBoolean(GetDisplayedWalkthroughKey(path), true);
        }

        public bool GetWalkthroughAlreadyDisplayed(string path)
        {
            return PreferencesManager.GetBoolean(GetDisplayedWalkthroughKey(path));
        }

        public void ForgetDisplayedWalkthroughs()
        {
            if (Onboarding != null)
                PreferencesManager.SetBoolean(GetDisplayedWalkthroughKey(Onboarding), false);

            if (Coupon != null)
                PreferencesManager.SetBoolean(GetDisplayedWalkthroughKey(Coupon), false);

            if (Library != null)
                PreferencesManager.SetBoolean(GetDisplayedWalkthroughKey(Library), false);

            if (Unlock != null)
                PreferencesManager.SetBoolean(GetDisplayedWalkthroughKey(Unlock), false);

            foreach (var customWalkthrough in CustomWalkthroughs)
            {
                if (customWalkthrough != null)
                    PreferencesManager.SetBoolean(GetDisplayedWalkthroughKey(customWalkthrough), false);
            }
        }

        /// <summary>
        /// For example, the path "intro.json" gives the key "displayed_walkthroughs/intro.json".
        /// </summary>
        public string GetDisplayedWalkthroughKey(string path) => $"displayed_walkthroughs/{path}";
    }
}
