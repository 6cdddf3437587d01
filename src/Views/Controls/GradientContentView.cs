/*
 * ContentView with bindable gradient settings: orientation, start color and end color, all two-way
 * by default, with vertical, white and black as defaults. On UWP, changing either color rebuilds a
 * LinearGradientBrush and assigns it to Background. On other platforms this class only stores the
 * values for other code to read.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace ValroVan.Views.Controls
{
    public class GradientContentView : ContentView
    {
        public static readonly BindableProperty OrientationProperty =
            BindableProperty.Create<GradientContentView, GradientOrientation>(
                x => x.Orientation, GradientOrientation.Vertical, BindingMode.TwoWay);

        public GradientOrientation Orientation
        {
            get { return (GradientOrientation)GetValue(OrientationProperty); }
            set
            {
                // Equal values return early, so no extra change notification is raised.
                if (Orientation == value) return;
                SetValue(OrientationProperty, value);
                OnPropertyChanged("Orientation");
            }
        }

        public static readonly BindableProperty StartColorProperty =
            BindableProperty.Create<GradientContentView, Color>(
                x => x.StartColor, Color.White, BindingMode.TwoWay);

        public Color StartColor
        {
            get { return (Color)GetValue(StartColorProperty); }
            set
            {
                if (StartColor == value) return;
                SetValue(StartColorProperty, value);
                OnPropertyChanged("StartColor");
            }
        }

        public static readonly BindableProperty EndColorProperty =
            BindableProperty.Create<GradientContentView, Color>(
                x => x.EndColor, Color.Black, BindingMode.TwoWay);

        public Color EndColor
        {
            get { return (Color)GetValue(EndColorProperty); }
            set
            {
                if (EndColor == value) return;
                SetValue(EndColorProperty, value);
                OnPropertyChanged("EndColor");
            }
        }

        /// <summary>
        /// Every property change on the view passes through here, including those raised by the
        /// base class, so the filter below keeps brush rebuilding to the two colors.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Can not use direct data binding in UWP
            // http://forums.xamarin.com/discussion/48484/data-binding-a-gradientbrush-uwp
            if (Device.RuntimePlatform != Device.UWP)
                return;

            if (propertyName == "StartColor" || propertyName == "EndColor")
            {
                GradientStopCollection stops = new GradientStopCollection();
                stops.Add(new GradientStop(this.StartColor, 0.0f));
                stops.Add(new GradientStop(this.EndColor, 1.0f));
                // The points (0,0) to (0,1) run top to bottom, so this brush is vertical whatever
                // Orientation holds; the start color sits at offset 0 and the end color at 1.
                LinearGradientBrush gradientBrush = new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1));
                this.Background = gradientBrush;
            }
        }
    }
}
