/*
 * Imports publication files into the library catalog, either from a local path or by fetching a
 * URL. OpenFile waits for onboarding, moves or copies a supported file into the downloads folder
 * and passes it to CatalogManager. DownloadUrl normalizes the URL, rewrites Dropbox and Google
 * Drive share links into direct links, and probes other links with a HEAD request before queuing a
 * fetch operation. Both may call AskToReplaceExistingFile, which can remove a same-titled catalog
 * item first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace ValroVan
{
	public static class PubReader
	{
		public static async Task<bool> OpenFile(string path)
		{
			// Polls every 250 ms with no timeout, so the call stays pending until onboarding
			// completes.
			while (!App.OnboardingCompleted)
				await Task.Delay(250);

			var supportedExtensions = new List<string>
			{
				".xpub",
				".zmp"
			};

			// List.Contains compares exactly, so ".XPUB" is not matched and the method returns
			// false.
			if (Path.HasExtension(path) &&
				supportedExtensions.Contains(Path.GetExtension(path)))
			{
				if (!await AskToReplaceExistingFile(Path.GetFileName(path)))
					return false;

				var targetFile = Path.Combine(FileManager.DownloadsFolder, Path.GetFileName(path));

				// A file already in the downloads folder is neither moved nor copied.
				if (!path.Equals(targetFile))
					try
					{
						// Files from the incoming folder are moved; files from anywhere else are
						// copied and the source stays. Either way, path then points at the
						// downloads copy for the catalog step.
						if (Path.GetDirectoryName(path).Equals(FileManager.IncomingFolder))
							FileManager.MoveFile(path, targetFile);
						else
							FileManager.CopyFile(path, targetFile);

						path = targetFile;
					}
					catch (FileNotFoundException ex)
					{
						UIManager.Current.DisplayAlert(ex.Message);
						return false;
					}

				await UIManager.Current.PresentLibraryDevicePage(true);

				CatalogManager.ProcessCompletedDownloads(new List<string> { path }, out var alertTitle, out var alertMessage, true);

				// An alert appears only when processing returns a title.
				if (!string.IsNullOrEmpty(alertTitle))
					UIManager.Current.DisplayAlert(alertTitle, alertMessage);

				return true;
			}

			return false;
		}

		public static async Task DownloadUrl(string payloadDownloadUrl)
		{
			var originalUrl = payloadDownloadUrl;
			var doHeadCall = true;

			if (!DeviceManager.InternetAvailable)
			{
				UIManager.Current.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return;
			}

			if (string.IsNullOrWhiteSpace(payloadDownloadUrl))
				return;

			if (!payloadDownloadUrl.Contains("://"))
				payloadDownloadUrl = payloadDownloadUrl.Insert(0, "http://");
			else if (!payloadDownloadUrl.StartsWith("http://") && !payloadDownloadUrl.StartsWith("https://"))
			{
				UIManager.Current.DisplayAlert(LocalizedStrings.Error, LocalizedStrings.DownloadSupportedFromHttpUrlsOnly);
				return;
			}

			Uri uri;

			try
			{
				uri = new Uri(payloadDownloadUrl);
			}
			catch (Exception ex)
			{
				Analytics.Current.TrackError(ex, new Dictionary<string, string> { { nameof(payloadDownloadUrl), payloadDownloadUrl } });
				UIManager.Current.DisplayAlert(LocalizedStrings.Error, LocalizedStrings.DownloadSupportedFromHttpUrlsOnly);
				return;
			}

			/* Try parse cloud service URIs to get their download URL instead of sharing URL */
			try
			{
				// Only the exact query "?dl=0" is rewritten to "?dl=1". The HEAD probe is then
				// skipped.
				if (uri.Host.EndsWith("dropbox.com", StringComparison.CurrentCultureIgnoreCase) &&
					uri.Query.Equals("?dl=0", StringComparison.CurrentCultureIgnoreCase))
				{
					payloadDownloadUrl = payloadDownloadUrl.Replace("?dl=0", "?dl=1");
					doHeadCall = false;
				}
				else if (uri.Host.Equals("drive.google.com", StringComparison.CurrentCultureIgnoreCase) &&
					uri.AbsolutePath.StartsWith("/file/", StringComparison.CurrentCultureIgnoreCase) &&
					uri.Segments.Last().Equals("view", StringComparison.CurrentCultureIgnoreCase))
				{
					// For "/file/d/ID/view", Segments is "/", "file/", "d/", "ID/", "view", so
					// index 3 holds the id with a trailing slash.
					var fileId = uri.Segments[3];
					if (fileId.EndsWith("/"))
						fileId = fileId.Substring(0, fileId.Length - 1);

					payloadDownloadUrl = $"https://drive.google.com/uc?id={fileId}&export=download";
					doHeadCall = false;
				}
			}
			catch (Exception)
			{
				// If rewriting throws, the URL falls back to the string as passed in.
				payloadDownloadUrl = originalUrl;
			}

			uri = new Uri(payloadDownloadUrl);

			if (doHeadCall)
				try
				{
					HttpResponseMessage responseMessage = null;

					// The loading indicator covers only the HEAD request and hides when this block
					// exits.
					using (UserDialogs.Instance.Loading("", onCancel: null, cancelText: null, autoHide: true))
					using (HttpClient httpClient = new HttpClient())
					{
						responseMessage = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, uri));
					}

					// A text/html response means a web page rather than a file. The user may open
					// it in the browser, and the download stops either way. A missing content type
					// counts as not HTML.
					if (responseMessage.Content.Headers.ContentType?.MediaType.Equals("text/html") ?? false)
					{
						if (await UIManager.Current.ConfirmAsync(LocalizedStrings.NotADirectDownloadLinkOpenInBrowser, LocalizedStrings.NotADirectDownloadLinkOpenInBrowserExplanation, LocalizedStrings.Open, LocalizedStrings.Cancel))
							Device.OpenUri(uri);

						return;
					}
				}
				catch (Exception ex)
				{
					var desc = ex.Message;

					// When the inner exception is a WebException, its message replaces the outer
					// one.
					if (ex.InnerException != null &&
						ex.InnerException is WebException)
						desc = ex.InnerException.Message;

					UIManager.Current.DisplayAlert(LocalizedStrings.Error, $"An unexpected error occurred, please check your internet connection and try again.\n\n{desc}");

					return;
				}

			// This default name is used when the URL path lacks a supported extension. It also
			// skips the replace prompt.
			var fileName = "Untitled.xpub";
			var supportedExtensions = new List<string>
			{
				".xpub",
				".zmp"
			};
			if (Path.HasExtension(uri.AbsolutePath) &&
					supportedExtensions.Contains(Path.GetExtension(uri.AbsolutePath)))
				fileName = WebUtility.UrlDecode(Path.GetFileName(uri.AbsolutePath));

			CatalogItem item = new CatalogItem(fileName);
			if (!fileName.Equals("Untitled.xpub"))
			{
				if (!await AskToReplaceExistingFile(fileName))
					return;
			}

			if (CatalogManager.TryRunOperation(new CatalogOperationFetchItemFromUrl(payloadDownloadUrl, item), out var alertTitle, out var alertMessage))
				await UIManager.Current.PresentLibraryDevicePage(true);
			else
				UIManager.Current.DisplayAlert(alertTitle, alertMessage);
		}

		static async Task<bool> AskToReplaceExistingFile(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return false;
			// Matches catalog items whose Title equals the file name exactly.
			var collidingCatalogItems = CatalogManager.LibraryCatalog.GetAllItemsFromCatalog(false)
				.Where(x => fileName.Equals(x.Title));

			// The prompt appears only when exactly one item collides. With zero or several
			// matches, the method returns true without asking.
			var existing = collidingCatalogItems.Count() == 1 ? collidingCatalogItems.First() : null;
			if (existing == null)
				return true;

			var result = await UserDialogs.Instance.ActionSheetAsync(LocalizedStrings.AFileWithTheSameNameAlreadyExistsDoYouWantToReplaceIt, LocalizedStrings.Cancel, LocalizedStrings.Replace, null, LocalizedStrings.SaveACopy);
			if (string.IsNullOrEmpty(result) || result.Equals(LocalizedStrings.Cancel))
				return false;

			// "Replace" removes the old item. "Save a copy" returns true and keeps both.
			if (result.Equals(LocalizedStrings.Replace))
				CatalogManager.LibraryCatalog.Remove(existing.Id);

			return true;
		}
	}
}
