/*
 * Shows the reader's position in the book as a slider with a percent label. The two-way
 * LocationPercentage property moves the slider while the updating flag is raised, so those moves
 * are not sent back. Slider moves made by the user are held by a 250 ms one-shot timer before the
 * new location goes to the view model in the binding context.
 */
using SQLite;
using Syncfusion.Licensing;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.XForms.ProgressBar;
using System;
using System.IO;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EpubJsBottomMenuView : ContentView
    {
        /// <summary>
        /// The change callback moves the slider with updating set to true, so
        /// LocationSliderValueChanged only refreshes the label and does not send the value back to
        /// the view model.
        /// </summary>
        public static readonly BindableProperty LocationPercentageProperty =
            BindableProperty.Create("LocationPercentage", typeof(double), typeof(EpubJsBottomMenuView),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: (bindable, oldvalue, newvalue) =>
                {
                    var view = bindable as EpubJsBottomMenuView;
                    double value = (double)newvalue;
                    if (view != null)
                    {
                        view.updating = true;
                        view.LocationSlider.Value = value;
                        view.updating = false;
                    }
                });

        private Timer LocationSetterTimer;
        private bool updating = false;
        private EpubJsViewerPageViewModel ViewModel => BindingContext as EpubJsViewerPageViewModel;

        public double LocationPercentage
        {
            get => (double)GetValue(LocationPercentageProperty);
            set
            {
                // Equal values return early, which skips SetValue and the extra change
                // notification.
                if (LocationPercentage == value)
                    return;
                SetValue(LocationPercentageProperty, value);
                OnPropertyChanged();
            }
        }
        public EpubJsBottomMenuView()
        {
            InitializeComponent();

            if (Device.RuntimePlatform == "Android")
            {
                LocationSlider.MaximumTrackColor = Color.FromHex("#aaaaaa");
                LocationSlider.ThumbColor = Color.White;
                LocationSlider.ThumbImageSource = "slider_thumb.png";
            }
            // The Android styling applies on one platform only, but every platform gets the themed
            // minimum track colour.
            LocationSlider.MinimumTrackColor = ThemeManager.DefaultTheme.GetColor("text.link.color");
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            UpdateUI(true);
        }

        public void UpdateUI(bool renditionChanged = false)
        {
        }

        private void LocationSliderValueChanged(object sender, ValueChangedEventArgs e)
        {
            // The label is updated even while updating is true. For example, a value of 0.456
            // gives 45.6, which rounds to "46%".
            LocationLabel.Text = $"{Math.Round(e.NewValue * 100)}%";
            if (updating)
                return;
            // Turning off the earlier timer drops its pending send, so only the last value within
            // 250 ms reaches the view model.
            if (LocationSetterTimer != null)
                LocationSetterTimer.Enabled = false;
            LocationSetterTimer = new Timer(250)
            {
                AutoReset = false
            };
            // A System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
            LocationSetterTimer.Elapsed += (a, te) =>
            {
                ViewModel?.SetCurrentLocation(new EpubJsLocation
                {
                    Percentage = e.NewValue
                });
            };
            LocationSetterTimer.Enabled = true;
        }
    }
}
