// Stand-in for Xamarin.Forms' Android platform host (FormsAppCompatActivity, Platform): pages shown and navigated, renderers and effects created for what appears, dialogs answered by StandIn.Host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms.Internals;
using Host = StandIn.Host;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        Platform platform;
        bool paused;

        public static int ToolbarResource { get; set; }
        public static int TabLayoutResource { get; set; }

        /// <summary>Sets the application going as the platform does: then, on the main thread, OnStart and its main page shown.</summary>
        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized) throw new InvalidOperationException("Call Forms.Init() before LoadApplication()");
            Application.Current = application;
            platform?.Detach();
            platform = new Platform(this, application);
            Host.Post(() =>
            {
                application.SendStart();
                platform.ShowMainPage();
            });
        }

        /// <summary>Leaving the screen puts the application to sleep; coming back after that resumes it.</summary>
        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
            Application.Current?.SendSleep();
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (!paused) return;
            paused = false;
            Application.Current?.SendResume();
        }

        /// <summary>The back button goes to the page on top; a modal page that does not take it is popped.</summary>
        public override void OnBackPressed()
        {
            if (platform == null || !platform.SendBackButtonPressed()) base.OnBackPressed();
        }
    }

    /// <summary>
    /// Shows the main page and the modal pages (the INavigation behind Application.NavigationProxy), raises appearing and
    /// disappearing as pages are pushed and popped, and prints "page pushed/popped: title". Each element of a page that
    /// appears gets its renderer: the registered one, or a plain one that holds its effects.
    /// </summary>
    public sealed class Platform : INavigation
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        readonly Context context;
        readonly Application application;
        readonly List<Page> modalStack = new List<Page>();
        readonly HashSet<Page> tracked = new HashSet<Page>();
        Page mainPage;

        internal Platform(Context context, Application application)
        {
            this.context = context;
            this.application = application;
            application.NavigationProxy.Inner = this;
            application.PageAppearing += OnPageAppearing;
            application.PropertyChanged += OnApplicationPropertyChanged;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, OnActionSheet);
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, OnPrompt);
        }

        /// <summary>Stand-in only as public: the renderer of an element of a page that appeared (e.g. a HybridWebView's renderer, whose Control is its Android WebView).</summary>
        public static IVisualElementRenderer GetRenderer(VisualElement element) => renderers.TryGetValue(element, out var renderer) ? renderer : null;

        internal void Detach()
        {
            application.PageAppearing -= OnPageAppearing;
            application.PropertyChanged -= OnApplicationPropertyChanged;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
        }

        Page Top => modalStack.LastOrDefault() ?? mainPage;

        static string Name(Page page) => string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title;

        void OnApplicationPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage) && mainPage != null) ShowMainPage();
        }

        internal void ShowMainPage()
        {
            var page = application.MainPage;
            if (page == mainPage) return;
            if (mainPage != null)
            {
                mainPage.SendDisappearing();
                Release(mainPage);
            }
            mainPage = page;
            if (page == null) return;
            Host.Print("main page: " + Name(page));
            if (modalStack.Count == 0) Show(page);
        }

        void Show(Page page)
        {
            Appear(page);
            var metrics = context.Resources.DisplayMetrics;
            Host.Post(() => page.Layout(new Rectangle(0, 0, metrics.WidthPixels / metrics.Density, metrics.HeightPixels / metrics.Density)));
        }

        /// <summary>As on Android, a page's renderers (and those of the pages it shows) stand before it appears.</summary>
        void Appear(Page page)
        {
            for (var shown = page; shown != null; shown = (shown as IPageContainer<Page>)?.CurrentPage) Render(shown);
            page.SendAppearing();
        }

        /// <summary>The page on top and the pages it shows (a navigation page's current page, a tabbed page's current tab).</summary>
        bool IsShown(Page page)
        {
            for (var shown = Top; shown != null; shown = (shown as IPageContainer<Page>)?.CurrentPage)
            {
                if (shown == page) return true;
            }
            return false;
        }

        void OnPageAppearing(object sender, Page page)
        {
            if (tracked.Add(page))
            {
                if (page is NavigationPage navigationPage)
                {
                    navigationPage.Pushed += OnPushed;
                    navigationPage.Popped += OnPopped;
                    navigationPage.PoppedToRoot += OnPoppedToRoot;
                    ((INavigationPageController)navigationPage).RemovePageRequested += OnRemovePageRequested;
                }
                if (page is MultiPage<Page> multiPage)
                {
                    multiPage.CurrentPageChanged += OnCurrentPageChanged;
                }
                page.DescendantAdded += OnDescendantAdded;
                page.DescendantRemoved += OnDescendantRemoved;
            }
            Render(page);
        }

        void OnPushed(object sender, NavigationEventArgs e)
        {
            var navigationPage = (NavigationPage)sender;
            Host.Print("page pushed: " + Name(e.Page));
            if (!IsShown(navigationPage)) return;
            navigationPage.Pages.Reverse().Skip(1).FirstOrDefault()?.SendDisappearing();
            Appear(e.Page);
            Top.ForceLayout();
        }

        void OnPopped(object sender, NavigationEventArgs e)
        {
            var navigationPage = (NavigationPage)sender;
            Host.Print("page popped: " + Name(e.Page));
            e.Page.SendDisappearing();
            Release(e.Page);
            if (IsShown(navigationPage)) Appear(navigationPage.CurrentPage);
        }

        void OnPoppedToRoot(object sender, NavigationEventArgs e)
        {
            var navigationPage = (NavigationPage)sender;
            foreach (var page in ((PoppedToRootEventArgs)e).PoppedPages.Reverse())
            {
                Host.Print("page popped: " + Name(page));
                page.SendDisappearing();
                Release(page);
            }
            if (IsShown(navigationPage)) Appear(navigationPage.CurrentPage);
        }

        void OnRemovePageRequested(object sender, NavigationRequestedEventArgs e)
        {
            Host.Print("page removed: " + Name(e.Page));
            Release(e.Page);
        }

        void OnCurrentPageChanged(object sender, EventArgs e)
        {
            var multiPage = (MultiPage<Page>)sender;
            if (!IsShown(multiPage)) return;
            foreach (var page in multiPage.Children.Where(p => p != multiPage.CurrentPage)) page.SendDisappearing();
            if (multiPage.CurrentPage != null) Appear(multiPage.CurrentPage);
            Top.ForceLayout();
        }

        void OnDescendantAdded(object sender, ElementEventArgs e)
        {
            if (e.Element is Page || !(e.Element is VisualElement element)) return;
            var owner = element.Parent;
            while (owner != null && !(owner is Page)) owner = owner.Parent;
            if (owner == sender) Render(element);
        }

        /// <summary>After the removal is done: disposes the renderer of an element that no longer stands in the application.</summary>
        void OnDescendantRemoved(object sender, ElementEventArgs e)
        {
            if (!(e.Element is VisualElement element)) return;
            Host.Post(() =>
            {
                Element root = element;
                while (root.Parent != null) root = root.Parent;
                if (!(root is Application) && renderers.TryGetValue(element, out var renderer))
                {
                    renderers.Remove(element);
                    renderer.Dispose();
                }
            });
        }

        /// <summary>Enables the element and the elements of it that are not pages, and gives each its renderer.</summary>
        void Render(VisualElement element)
        {
            ((IVisualElementController)element).IsPlatformEnabled = true;
            if (!renderers.TryGetValue(element, out _))
            {
                var type = Registrar.Registered.GetHandlerTypeForObject(element);
                var renderer = type != null && typeof(IVisualElementRenderer).IsAssignableFrom(type)
                    ? (IVisualElementRenderer)(type.GetConstructor(new[] { typeof(Context) }) != null ? Activator.CreateInstance(type, context) : Activator.CreateInstance(type))
                    : new DefaultRenderer(context);
                renderers.Add(element, renderer);
                renderer.SetElement(element);
            }
            foreach (var child in ((IElementController)element).LogicalChildren.OfType<VisualElement>().Where(c => !(c is Page)).ToList())
            {
                Render(child);
            }
        }

        /// <summary>Disposes the renderers of a page that is gone, and of its elements and pages.</summary>
        void Release(Element element)
        {
            if (element is VisualElement visualElement && renderers.TryGetValue(visualElement, out var renderer))
            {
                renderers.Remove(visualElement);
                renderer.Dispose();
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList()) Release(child);
        }

        internal bool SendBackButtonPressed()
        {
            if (modalStack.Count > 0)
            {
                if (!modalStack.Last().SendBackButtonPressed()) application.MainPage.Navigation.PopModalAsync();
                return true;
            }
            return mainPage?.SendBackButtonPressed() == true;
        }

        public IReadOnlyList<Page> ModalStack => modalStack.ToList();
        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

        public Task PushModalAsync(Page modal, bool animated)
        {
            var previous = Top;
            modalStack.Add(modal);
            Host.Print("page pushed: " + Name(modal));
            previous?.SendDisappearing();
            Show(modal);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            if (modalStack.Count == 0) throw new InvalidOperationException("PopModalAsync failed: no modal page is shown");
            var modal = modalStack.Last();
            modalStack.RemoveAt(modalStack.Count - 1);
            Host.Print("page popped: " + Name(modal));
            modal.SendDisappearing();
            Release(modal);
            if (Top != null) Appear(Top);
            return Task.FromResult(modal);
        }

        public Task PushAsync(Page page) => throw NoNavigationPage();
        public Task PushAsync(Page page, bool animated) => throw NoNavigationPage();
        public Task<Page> PopAsync() => throw NoNavigationPage();
        public Task<Page> PopAsync(bool animated) => throw NoNavigationPage();
        public Task PopToRootAsync() => throw NoNavigationPage();
        public Task PopToRootAsync(bool animated) => throw NoNavigationPage();
        public void InsertPageBefore(Page page, Page before) => throw NoNavigationPage();
        public void RemovePage(Page page) => throw NoNavigationPage();

        static Exception NoNavigationPage() => new InvalidOperationException("Navigation outside a NavigationPage is not supported on Android; use a NavigationPage");

        void OnAlert(Page sender, AlertArguments arguments)
        {
            var answer = Host.Ask("alert", arguments.Title, arguments.Message, new[] { arguments.Accept, arguments.Cancel }.Where(b => b != null).ToArray());
            Host.Post(() => arguments.SetResult(answer != null && answer == arguments.Accept));
        }

        void OnActionSheet(Page sender, ActionSheetArguments arguments)
        {
            var choices = new[] { arguments.Destruction }.Concat(arguments.Buttons).Append(arguments.Cancel).Where(b => b != null).ToArray();
            var answer = Host.Ask("action sheet", arguments.Title, null, choices);
            Host.Post(() => arguments.SetResult(answer ?? arguments.Cancel));
        }

        void OnPrompt(Page sender, PromptArguments arguments)
        {
            var answer = Host.Ask("prompt", arguments.Title, arguments.Message, new[] { arguments.Accept, arguments.Cancel }.Where(b => b != null).ToArray());
            Host.Post(() => arguments.SetResult(answer));
        }

        /// <summary>The renderer of an element that has no registered one: it holds the element's effects.</summary>
        sealed class DefaultRenderer : VisualElementRenderer<VisualElement>
        {
            public DefaultRenderer(Context context) : base(context) { }
        }
    }
}
