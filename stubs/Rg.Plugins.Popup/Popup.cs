// Stand-in for Rg.Plugins.Popup: popup pages on a stack of their own above the app's navigation; pushing raises a page's appearing, popping its disappearing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Exceptions;
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using StandIn;
using Xamarin.Forms;

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static void Init(Android.Content.Context context, Android.OS.Bundle bundle)
        {
        }

        /// <summary>The top popup takes the back press: it is popped unless its OnBackButtonPressed returns true.
        /// With no popup, the handler runs. Returns whether a popup took it.</summary>
        public static bool SendBackPressed(Action backPressedHandler = null)
        {
            var stack = PopupNavigation.Instance.PopupStack;
            if (stack.Count == 0)
            {
                backPressedHandler?.Invoke();
                return false;
            }
            if (!stack[stack.Count - 1].SendBackButtonPressed())
                _ = PopupNavigation.Instance.PopAsync();
            return true;
        }
    }
}

namespace Rg.Plugins.Popup.Exceptions
{
    public class RGPopupStackInvalidException : Exception
    {
        public RGPopupStackInvalidException(string message) : base(message)
        {
        }
    }
}

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public IPopupAnimation Animation { get; set; }
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;
        public bool BackgroundInputTransparent { get; set; }

        /// <summary>Not handled: the back press closes the popup.</summary>
        protected override bool OnBackButtonPressed() => false;
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        readonly List<PopupPage> stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack => stack.ToArray();

        public Task PushAsync(PopupPage page, bool animate = true) => OnMainThread(() =>
        {
            stack.Add(page);
            page.Parent = Application.Current;
            Host.Print($"popup pushed: {page.GetType().Name} {page.Title}".TrimEnd());
            page.SendAppearing();
        });

        public Task PopAsync(bool animate = true) => OnMainThread(() =>
        {
            if (stack.Count == 0)
                throw new RGPopupStackInvalidException("No Page in PopupStack");
            Remove(stack[stack.Count - 1]);
        });

        public Task PopAllAsync(bool animate = true) => OnMainThread(() =>
        {
            if (stack.Count == 0)
                throw new RGPopupStackInvalidException("No Page in PopupStack");
            while (stack.Count > 0)
                Remove(stack[stack.Count - 1]);
        });

        void Remove(PopupPage page)
        {
            stack.Remove(page);
            Host.Print($"popup popped: {page.GetType().Name} {page.Title}".TrimEnd());
            page.SendDisappearing();
        }

        static Task OnMainThread(Action action)
        {
            if (Host.IsMainThread)
            {
                action();
                return Task.CompletedTask;
            }
            return Host.RunOnMainThread(action);
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtensions
    {
        public static Task PopPopupAsync(this INavigation sender, bool animate = true) => PopupNavigation.Instance.PopAsync(animate);
    }
}
