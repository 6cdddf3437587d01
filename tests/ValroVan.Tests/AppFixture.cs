using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using Rg.Plugins.Popup.Services;
using ValroVan.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValroVan.Tests
{
    /// <summary>
    /// The app started once per test run as the launcher starts it, against the backend's
    /// replacement on a free loopback port, with its own data folders.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public ShelfCmsServer.Server Server { get; }
        public MainActivity Activity { get; }
        readonly List<string> screen = new List<string>();

        public AppFixture()
        {
            var data = Directory.CreateTempSubdirectory("valrovan-tests-").FullName;
            Server = ShelfCmsServer.Server.Start(0, Path.Combine(data, "server"));
            Environment.SetEnvironmentVariable("SHELF_BACKEND_URL", Server.BaseUrl);
            Host.DataDirectory = Path.Combine(data, "app");
            Host.Printed += line => { lock (screen) screen.Add(line); };
            Host.StartMainLoop();
            Activity = OnMain(() => Launcher.Program.Start());
            WaitUntil(() => Screen.Any(line => line.StartsWith("web view loads: file:")));
        }

        /// <summary>Lines the screen showed since the start.</summary>
        public string[] Screen { get { lock (screen) return screen.ToArray(); } }

        public T OnMain<T>(Func<T> function) => Host.RunOnMainThread(() => Task.FromResult(function())).GetAwaiter().GetResult();

        public T OnMain<T>(Func<Task<T>> function) => Host.RunOnMainThread(function).GetAwaiter().GetResult();

        public void OnMain(Action action) => Host.RunOnMainThread(action).GetAwaiter().GetResult();

        /// <summary>Lets the main thread run until the condition, read on it, holds.</summary>
        public void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!OnMain(condition))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("Waited in vain; the screen showed:\n" + string.Join("\n", Screen.TakeLast(30)));
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>The Android web view showing the root shelf page (read it on the main thread).</summary>
        public static Android.Webkit.WebView ShelfWebView() => WebView((ShelfPage)UIManager.Current.RootPage);

        /// <summary>A tap in the root shelf page: the call its script sends through the bridge, after the page's tap interval.</summary>
        public void Tap(string method, params string[] parameters) => Tap(OnMain(() => (ShelfPage)UIManager.Current.RootPage), method, parameters);

        /// <summary>The Android web view showing a shelf page, null until the page appeared (read it on the main thread).</summary>
        public static Android.Webkit.WebView WebView(ShelfPage page) => ((ViewRenderer<HybridWebView, Android.Webkit.WebView>)Platform.GetRenderer(page.PageViewer))?.Control;

        /// <summary>A tap in a shelf page: the call its script sends through the bridge, after the page's tap interval.</summary>
        public void Tap(ShelfPage page, string method, params string[] parameters)
        {
            Thread.Sleep(300);
            var call = Newtonsoft.Json.JsonConvert.SerializeObject(new { method, @params = parameters, id = 1 });
            OnMain(() => WebView(page).InvokeJavascriptInterface("jsBridge", "invokeAction", call));
        }

        /// <summary>Downloads an item as a user does, by its action button on the shelf page, and waits until it can be opened.</summary>
        public void Install(string itemId)
        {
            if (OnMain(() => CatalogManager.GetItemStatus(itemId)) == CatalogItem.Status.Readable) return;
            Tap("ActionLinkClicked", itemId);
            WaitUntil(() => CatalogManager.GetItemStatus(itemId) == CatalogItem.Status.Readable, 60);
        }

        /// <summary>The first view of type T on the page in front: a popup, else a modal page, else the navigation's top page (read it on the main thread).</summary>
        public static T Shown<T>() where T : Element
        {
            var navigation = Application.Current.MainPage.Navigation;
            Page front = PopupNavigation.Instance.PopupStack.LastOrDefault() ?? navigation.ModalStack.LastOrDefault() ?? navigation.NavigationStack.LastOrDefault();
            return Find<T>(front);
        }

        /// <summary>Every view of type T in an element (read it on the main thread).</summary>
        public static List<T> FindAll<T>(Element element) where T : Element
        {
            var found = new List<T>();
            if (element is T view) found.Add(view);
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                found.AddRange(FindAll<T>(child));
            }
            return found;
        }

        /// <summary>A tap on a view, as its tap recognizers get it from the screen (call it on the main thread).</summary>
        public static void TapView(View view)
        {
            foreach (var recognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>()) recognizer.SendTapped(view);
        }

        /// <summary>
        /// Opens the menu of the shelf page in front with its toolbar button and taps the entry with that title; first the
        /// menu is let shut and the page's WindowLoad sent, as its script does once loaded (the button does nothing while
        /// the page's loader shows).
        /// </summary>
        public void TapMenuItem(string title)
        {
            var page = OnMain(() => (ShelfPage)UIManager.Current.NavigationPage.CurrentPage);
            WaitUntil(() => page.PageViewer != null && WebView(page) != null && Find<ShelfMenuView>(page)?.IsVisible == false);
            OnMain(() => WebView(page).InvokeJavascriptInterface("jsBridge", "invokeAction", "{\"method\":\"WindowLoad\",\"params\":[],\"id\":1}"));
            WaitUntil(() => !(Find<ShelfLoaderView>(page)?.Parent is View loader && loader.IsVisible));
            OnMain(() => ((IMenuItemController)page.ToolbarItems.First(item => AutomationProperties.GetName(item) == "Menu")).Activate());
            WaitUntil(() => Find<ShelfMenuView>(page).IsVisible);
            OnMain(() => TapView(FindAll<ShelfMenuView.ShelfMenuItem>(page).First(item => item.Title.Text == title)));
        }

        static T Find<T>(Element element) where T : Element
        {
            if (element is T found) return found;
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                var inChild = Find<T>(child);
                if (inChild != null) return inChild;
            }
            return null;
        }

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
