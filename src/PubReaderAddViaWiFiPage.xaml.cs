/*
 * Code-behind for a page that only builds its XAML-defined layout.
 */
using Xamarin.Forms;

namespace ValroVan
{
    public partial class PubReaderAddViaWiFiPage : ContentPage
    {
        public PubReaderAddViaWiFiPage()
        {
            InitializeComponent();
        }
    }
}
