/*
 * Page that, after building its XAML controls, fills the explanation label with localized
 * open-with instructions chosen for iOS or Android.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PubReaderAddViaOpenWithPage : ContentPage
	{
        public PubReaderAddViaOpenWithPage()
		{
			// Must run first, because it creates ExplanationLabel, which the branches below write
			// to.
			InitializeComponent();

            // On any other platform, the label keeps its text unchanged.
            if (Device.RuntimePlatform == "iOS")
            {
                ExplanationLabel.Text = LocalizedStrings.AddViaOpenWithIOSExplanation;
            }
            else if (Device.RuntimePlatform == "Android")
            {
                ExplanationLabel.Text = LocalizedStrings.AddViaOpenWithAndroidExplanation;
            }
        }
	}
}
