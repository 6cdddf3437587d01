// Stand-in for Xamarin.Forms' Android renderers and effects (Xamarin.Forms.Platform.Android, .AppCompat, Xamarin.Forms.Material.Android): renderer bases that hold their element and a plain native view.
using System;
using System.ComponentModel;
using Android.Content;
using Xamarin.Forms.Platform.Android;
using AButton = Android.Widget.Button;
using AColor = Android.Graphics.Color;
using AEditText = Android.Widget.EditText;
using ATextView = Android.Widget.TextView;
using AToolbar = AndroidX.AppCompat.Widget.Toolbar;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using AWebChromeClient = Android.Webkit.WebChromeClient;
using AWebView = Android.Webkit.WebView;

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer : IDisposable
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>Holds its element, follows its property changes and gives its effects this view as container.</summary>
    public class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer, IEffectControlProvider where TElement : VisualElement
    {
        public VisualElementRenderer(Context context) : base(context) { }

        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        AView IVisualElementRenderer.View => this;
        internal virtual AView EffectControl => this;

        public void SetElement(TElement element)
        {
            var oldElement = Element;
            if (oldElement != null) oldElement.PropertyChanged -= OnElementPropertyChanged;
            Element = element;
            if (element != null) element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));
            if (oldElement != null) oldElement.EffectControlProvider = null;
            if (element != null) element.EffectControlProvider = this;
        }

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        void IEffectControlProvider.RegisterEffect(Effect effect)
        {
            if (effect is PlatformEffect platformEffect)
            {
                platformEffect.SetContainer(this);
                platformEffect.SetControl(EffectControl);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                Element.PropertyChanged -= OnElementPropertyChanged;
                Element.EffectControlProvider = null;
            }
            base.Dispose(disposing);
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }

        public TNativeView Control { get; private set; }
        internal override AView EffectControl => Control;

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null) RemoveView(Control);
            Control = control;
            AddView(control);
        }
    }

    public abstract class PlatformEffect : PlatformEffect<AViewGroup, AView>
    {
    }

    public class LabelRenderer : ViewRenderer<Label, ATextView>
    {
        public LabelRenderer(Context context) : base(context) { }
        public LabelRenderer() : base(Forms.Context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (Control == null && e.NewElement != null) SetNativeControl(new ATextView(Context));
            base.OnElementChanged(e);
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context) : base(context) { }
        public ButtonRenderer() : base(Forms.Context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (Control == null && e.NewElement != null) SetNativeControl(new AButton(Context));
            base.OnElementChanged(e);
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, AEditText>
    {
        public EntryRenderer(Context context) : base(context) { }
        public EntryRenderer() : base(Forms.Context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            if (Control == null && e.NewElement != null) SetNativeControl(new AEditText(Context));
            base.OnElementChanged(e);
        }
    }

    /// <summary>Shows a Forms WebView's source in an Android web view.</summary>
    public class WebViewRenderer : ViewRenderer<WebView, AWebView>
    {
        public WebViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (Control == null && e.NewElement != null) SetNativeControl(new AWebView(Context));
            base.OnElementChanged(e);
            Load();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName) Load();
        }

        void Load()
        {
            if (Element?.Source is UrlWebViewSource url) Control?.LoadUrl(url.Url);
            else if (Element?.Source is HtmlWebViewSource html) Control?.LoadDataWithBaseURL(html.BaseUrl, html.Html, "text/html", "UTF-8", null);
        }
    }

    public class FormsWebChromeClient : AWebChromeClient
    {
    }

    /// <summary>A Forms view standing for a native view.</summary>
    public class NativeViewWrapper : View
    {
        public NativeViewWrapper(AView nativeView) { NativeView = nativeView; }
        public AView NativeView { get; }
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self) => new AColor(Byte(self.R), Byte(self.G), Byte(self.B), Byte(self.A));
        static byte Byte(double value) => (byte)(Math.Clamp(value, 0, 1) * 255);
    }

    public static class ViewExtensions
    {
        public static void RemoveFromParent(this AView view) => (view.Parent as AViewGroup)?.RemoveView(view);
    }

    public static class LayoutExtensions
    {
        public static View ToView(this AView view) => new NativeViewWrapper(view);
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    /// <summary>A navigation page's view: its toolbar is its first child.</summary>
    public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
    {
        public NavigationPageRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && ChildCount == 0) AddView(new AToolbar(Context));
        }
    }
}

namespace Xamarin.Forms.Material.Android
{
    public class MaterialEntryRenderer : Xamarin.Forms.Platform.Android.EntryRenderer
    {
        public MaterialEntryRenderer(Context context) : base(context) { }
    }
}
