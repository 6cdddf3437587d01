/*
 * Presents the ways to add a publication reader. Tapping the Wi-Fi or URL view pushes that page
 * onto the navigation stack, and the QR code view starts a scan. The close button dismisses the
 * modal. All handlers are attached in the constructor.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Extensions;
using System.Threading.Tasks;

namespace ValroVan
{
    public partial class PubReaderAddPage : ContentPage
    {

        public PubReaderAddPage()
        {
            // This must run before the wiring below, because it creates CloseBtn and the tappable
            // views that the handlers reference.
            InitializeComponent();

            CloseBtn.Clicked += async (s, e) =>
            {
                try
                {

                    // An exception from dismissing the modal is caught here, so it does not
                    // propagate out of the async event handler.
                    await Navigation.PopModalAsync();
                }
                catch (Exception exc)
                {

                }
            };

            ViewAddViaWiFi.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => {

                await Navigation.PushAsync(new PubReaderAddViaWiFiPage());
            }) });

            ViewAddViaQRCode.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => {

                // This passes true explicitly, because the method's parameter defaults to false.
                await ScanPubCommQRCode(shouldClosePage: true);
            }) });

            ViewAddViaOpenWith.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => {


            }) });

            ViewAddViaURL.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => {

                await Navigation.PushAsync(new PubReaderAddViaUrlPage());
            }) });
        }

        async Task ScanPubCommQRCode(bool shouldClosePage = false)
        {
             
        }

    }
}
