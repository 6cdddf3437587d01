/*
 * Popup page for login that exposes a task completion source for a boolean result and the default
 * theme, and opens and closes with a short centred scale animation.
 */
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValroVan;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Interfaces.Animations;

namespace ValroVan
{
    public class LoginPage : PopupPage
    {
        public TaskCompletionSource<bool> LoginCompletionSource = new TaskCompletionSource<bool>();

        public ThemeManager Theme
        {
            get { return ThemeManager.DefaultTheme; }
        }

        public LoginPage()
        {
            // Tapping outside the popup does not dismiss it, so the page stays open until code
            // closes it.
            CloseWhenBackgroundIsClicked = false;

            // Scales in and out from the centre over 150 ms each way, without animating the
            // backdrop.
            this.Animation = new ScaleAnimation() {
                PositionIn = MoveAnimationOptions.Center,
                PositionOut = MoveAnimationOptions.Center,
                EasingIn = Easing.SinOut,
                EasingOut = Easing.SinIn,
                DurationIn = 150,
                DurationOut = 150,
                HasBackgroundAnimation = false
            };
        }
    }
}
