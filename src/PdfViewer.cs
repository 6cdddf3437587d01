/*
 * Opens and closes a modal PDF viewer. OpenViewer rejects platforms other than iOS and Android
 * with an alert and returns null. Otherwise it closes popups, resolves the PDF path, and
 * initializes and pushes the viewer page while a progress dialog is up. CloseViewer pops the top
 * modal and notifies ViewerManager.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace ValroVan
{
	public static class PdfViewer
	{
		public static async Task<IViewer> OpenViewer (string itemId, string payloadFolderOrPdfPath)
		{
			switch (Device.RuntimePlatform) {
			case Device.iOS:
			case Device.Android:
				break;
			default:
				UIManager.Current.DisplayAlert (LocalizedStrings.Error, "Sorry, PDF is not currently supported on this platform.");
				return null;
			}

			await UIManager.Current.PopAllPopups (true);

			// A folder is taken to hold "payload.pdf", e.g. "/x/item" becomes
			// "/x/item/payload.pdf"; any other value is used as the file path itself.
			string pdfFilePath = (Directory.Exists (payloadFolderOrPdfPath) ? Path.Combine (payloadFolderOrPdfPath, "payload.pdf") : payloadFolderOrPdfPath);

			// The dialog shows itself only on Android and is disposed once the viewer has been
			// pushed.
			using (UserDialogs.Instance.Progress (new ProgressDialogConfig {
				Title = "",
				IsDeterministic = false,
				AutoShow = Device.RuntimePlatform == Device.Android,
			})) {
				if (Device.RuntimePlatform == Device.Android) {
					// Waits 100 ms after the dialog appears, before Init starts.
					await Task.Delay (100);
				}

				var viewer = new PdfViewerPage ();
				await viewer.Init (itemId, pdfFilePath);

				await UIManager.Current.Navigation.PushModalAsync (viewer, true);

				return viewer;
			}
		}

		public static async Task CloseViewer (IViewer viewer)
		{
			await UIManager.Current.Navigation.PopModalAsync (true);
			// The modal popped above is the top one, so this expects the viewer to still be on
			// top.
			ViewerManager.OnViewerClosed (viewer);
		}
	}
}
