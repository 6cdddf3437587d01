/*
 * Shows a walkthrough as a modal page styled from its view model's theme, and lets callers wait
 * until it closes. The file-path constructor builds the view model, applies theme colors to the
 * page, the close button and the indicator styles, and adds a generated stylesheet for slide
 * labels. The view model's Dismissed event, like the back button, runs CloseWalkthrough, which
 * pops the modal and then completes the task that PopUpAsync can await.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WalkthroughPage : ContentPage
    {
        /// <summary>
        /// PopUpAsync awaits this task when asked to wait, and CloseWalkthrough sets it to true.
        /// </summary>
        public TaskCompletionSource<bool> WalkthroughCompletionSource = new TaskCompletionSource<bool>();

        public WalkthroughPage()
        {
            FlowDirection = App.CurrentFlowDirection;
            InitializeComponent();
        }

        public WalkthroughPage (string walkthroughFilePath, bool interstitial)
        {
            FlowDirection = App.CurrentFlowDirection;
            InitializeComponent();
            var vm = new WalkthroughViewModel(walkthroughFilePath);
            vm.Dismissed += async (o, e) => await CloseWalkthrough();
            if (interstitial)
                vm.DismissLabel = LocalizedStrings.Skip;
            RootView.Padding = new Thickness(0, 10, 0, 15);
            BackgroundColor = Color.FromHex(vm.Theme.BackgroundColor);
            CloseBtn.TextColor = Color.FromHex(vm.Theme.IndicatorsColor);

            ((Style)Resources["ActiveIndicator"]).Setters.First(x => x.Property.PropertyName == "BackgroundColor").Value = Color.FromHex(vm.Theme.IndicatorsColor);
            ((Style)Resources["InactiveIndicator"]).Setters.First(x => x.Property.PropertyName == "BorderColor").Value = Color.FromHex(vm.Theme.IndicatorsColor);

            // Line heights use the invariant culture, so 1.5 is written as "1.5", never "1,5". The
            // "^Label" selector matches Label and its derived types.
            var style = "^Label.SlideTitle {font-family: " + vm.Theme.TitleFont
                + "; " + string.Format("font-size: {0}; ", vm.Theme.TitleSize)
                + "line-height: " + vm.Theme.TitleLineHeight.ToString(CultureInfo.InvariantCulture)
                + "; color: " + vm.Theme.TitleColor + "; } "
                + "^Label.SlideDetail{font-family: " + vm.Theme.DetailFont
                + "; " + string.Format("font-size: {0}; ", vm.Theme.DetailSize )
                + "line-height: " + vm.Theme.DetailLineHeight.ToString(CultureInfo.InvariantCulture)
                + "; color: " + vm.Theme.DetailColor + "; } ";
            Resources.Add(Xamarin.Forms.StyleSheets.StyleSheet.FromReader(new StringReader(style)));
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

            BindingContext = vm;
        }

        public async Task PopUpAsync (bool waitForCompletion)
        {
            // If waitForCompletion is false, this returns once the push finishes.
            await UIManager.Current.Navigation.PushModalAsync(this, true);
            if (waitForCompletion)
                await WalkthroughCompletionSource.Task;
        }

        protected async Task CloseWalkthrough()
        {
            // The pop comes before SetResult, so awaiting callers resume only after the page is
            // gone.
            await Navigation.PopModalAsync();
            WalkthroughCompletionSource.SetResult(true);
        }

        protected override bool OnBackButtonPressed()
        {
            // The close is started without being awaited, and returning true stops the default
            // back navigation.
            CloseWalkthrough();
            return true;
        }
    }
}
