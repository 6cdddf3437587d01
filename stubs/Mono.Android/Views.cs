// Stand-in for Mono.Android's Android.Views, .Widget, .Text, .Graphics and AndroidX.AppCompat.Widget: views that hold what they are given and draw nothing.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum LayerType { Hardware = 2 }

    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 128 }

    [Flags]
    public enum SystemUiFlags { HideNavigation = 2, Fullscreen = 4, Immersive = 2048, ImmersiveSticky = 4096 }

    [Flags]
    public enum StatusBarVisibility { }

    public interface IViewParent { }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public IViewParent Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        /// <summary>Plain: no touch reaches a view here.</summary>
        public event EventHandler<TouchEventArgs> Touch { add { } remove { } }

        public void SetBackgroundColor(Color color) { }
        public void SetAccessibilityDelegate(AccessibilityDelegate @delegate) { }
        public void SetLayerType(LayerType layerType, Paint paint) { }

        public class AccessibilityDelegate : Java.Lang.Object
        {
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public event EventHandler<ChildViewAddedEventArgs> ChildViewAdded;
        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public void AddView(View child)
        {
            children.Add(child);
            child.Parent = this;
            OnViewAdded(child);
            ChildViewAdded?.Invoke(this, new ChildViewAddedEventArgs(this, child));
        }

        public void RemoveView(View view)
        {
            if (children.Remove(view)) view.Parent = null;
        }

        public void RemoveAllViews()
        {
            foreach (var child in children) child.Parent = null;
            children.Clear();
        }

        public virtual void OnViewAdded(View child) { }

        public class ChildViewAddedEventArgs : EventArgs
        {
            public ChildViewAddedEventArgs(View parent, View child) { Parent = parent; Child = child; }
            public View Parent { get; }
            public View Child { get; }
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public LayoutParams(int width, int height) { }
        }
    }

    /// <summary>The activity's window: its flags and system UI visibility are recorded.</summary>
    public class Window : Java.Lang.Object
    {
        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();
        public View DecorView { get; } = new View(null);
        public void AddFlags(WindowManagerFlags flags) => SetFlags(Attributes.Flags | flags);
        public void ClearFlags(WindowManagerFlags flags) => SetFlags(Attributes.Flags & ~flags);

        // Whether the screen is kept on shows, so it is printed when it changes.
        void SetFlags(WindowManagerFlags flags)
        {
            var keepScreenOn = flags.HasFlag(WindowManagerFlags.KeepScreenOn);
            if (keepScreenOn != Attributes.Flags.HasFlag(WindowManagerFlags.KeepScreenOn))
            {
                StandIn.Host.Print(keepScreenOn ? "screen kept on" : "screen may sleep");
            }
            Attributes.Flags = flags;
        }
        public void SetBackgroundDrawableResource(int resId) { }
    }

    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; set; }
    }

    public class MotionEvent : Java.Lang.Object
    {
    }

    /// <summary>Plain: no touch reaches it here, so it reports no gesture.</summary>
    public class GestureDetector : Java.Lang.Object
    {
        public GestureDetector(IOnGestureListener listener) { }
        public bool OnTouchEvent(MotionEvent e) => false;

        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
        }
    }
}

namespace Android.Views.InputMethods
{
    /// <summary>Holds the namespace that DeviceManager imports; no member of it is called.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context) { }

        public string Text { get; set; }
        public Android.Text.Util.MatchOptions AutoLinkMask { get; set; }
        public bool LinksClickable { get; set; }
        public Android.Text.Method.IMovementMethod MovementMethod { get; set; }
        public Typeface Typeface { get; set; }
        public void SetLinkTextColor(Color color) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod { }

    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static IMovementMethod Instance { get; } = new LinkMovementMethod();
    }
}

namespace Android.Text.Util
{
    [Flags]
    public enum MatchOptions { WebUrls = 1, EmailAddresses = 2 }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
    }

    public class Paint : Java.Lang.Object
    {
    }

    public class Bitmap : Java.Lang.Object
    {
        Bitmap() { }
        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap();

        public sealed class Config : Java.Lang.Object
        {
            Config() { }
            public static Config Argb8888 { get; } = new Config();
        }
    }

    public class Typeface : Java.Lang.Object
    {
        Typeface(string path) { Path = path; }
        internal string Path { get; }
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path) => new Typeface(path);
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>Holds the namespace that MainActivity imports; no member of it is called.</summary>
    public class Drawable : Java.Lang.Object
    {
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
    }
}
