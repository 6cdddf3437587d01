/*
 * Loads the page from its XAML, then wires a button click and the completion of text entry to one
 * shared handler.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    public partial class PubReaderAddViaUrlPage : ContentPage
    {
        public PubReaderAddViaUrlPage ()
        {
            // This must run first so that DownloadBtn and UrlEntry exist before their events are
            // subscribed.
            InitializeComponent ();

            DownloadBtn.Clicked += DownloadUrl;
            UrlEntry.Completed += DownloadUrl;
        }

        async void DownloadUrl(object sender, EventArgs e)
        {
            
        }
    }
}
