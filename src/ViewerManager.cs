/*
 * Coordinates a single active content viewer: it opens the viewer that matches an installed item's
 * payload format, and it closes the viewer on request or when notified. A TaskCompletionSource
 * marks an open or close in progress, so overlapping launch and close calls wait for each other.
 * Opening records analytics, optional LMS tracking, a resume preference, recent items and a
 * ViewerOpened message. OnViewerClosed, called by the viewer, undoes the preference, completes any
 * pending close and sends ViewerClosed. Per-item viewer preferences are kept in one shared store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

using ValroVan.LMS;

namespace ValroVan
{
    public static class ViewerManager
    {
        #region Private fields

        static bool SCEpubReaderShouldKeepDeviceAwake;
        static TaskCompletionSource<bool> OpenCloseViewerCompletionSource;

        #endregion

        #region Public properties

        public static IViewer CurrentViewer { get; private set; }

        public static bool IsDisplayingViewer
        {
            get
            {
                // True during a pending transition even with no viewer yet, e.g. while
                // LaunchViewer awaits OpenViewer.
                return (CurrentViewer != null || OpenCloseViewerCompletionSource != null);
            }
        }

        public static bool WantsToKeepDeviceAwake
        {
			get
            {
				// Unlike IsDisplayingViewer, this ignores transitions in progress.
				return (CurrentViewer != null);
			}
		}
        #endregion

        #region Public methods / Init

        /// <summary>
        /// Resets all state; any pending completion source is dropped without being completed.
        /// </summary>
        public static void Init()
        {
			SCEpubReaderShouldKeepDeviceAwake = true;
			CurrentViewer = null;
            OpenCloseViewerCompletionSource = null;
		}

		/// <summary>
		/// Null or empty formats return false; the other seven formats match ignoring case.
		/// </summary>
		public static bool IsPayloadFormatSupported(string payloadFormat)
        {
            if (String.IsNullOrEmpty(payloadFormat))
            	return false;
			if (payloadFormat.Equals("XPUB", StringComparison.OrdinalIgnoreCase) ||
		        payloadFormat.Equals("audio-playlist", StringComparison.OrdinalIgnoreCase) ||
		        payloadFormat.Equals("pdf", StringComparison.OrdinalIgnoreCase) ||
		        payloadFormat.Equals("EPUB", StringComparison.OrdinalIgnoreCase) ||
		        payloadFormat.Equals("HTML", StringComparison.OrdinalIgnoreCase) ||
		        payloadFormat.Equals("Video", StringComparison.OrdinalIgnoreCase) ||
		        payloadFormat.Equals("HtmlEmbed", StringComparison.OrdinalIgnoreCase))
				return true;
			return false;
		}

		public static async Task LaunchViewer(String itemId)
        {
			// Closes an existing viewer, or waits out a pending transition, before starting a new
			// one.
			if (IsDisplayingViewer)
				await CloseViewer(true);

            // Created before the try so that the finally block always completes and clears it,
            // even when the launch throws.
            OpenCloseViewerCompletionSource = new TaskCompletionSource<bool>();
			try
			{
				var item = CatalogManager.GetItem(itemId);
				// A missing or uninstalled item and an empty payload folder both fail with the
				// same message.
				if (item == null || !item.IsInstalled)
					throw(new Exception("Data not found"));
				var payloadFolderUrl = CatalogManager.LibraryCatalog.GetItemPayloadFolder(itemId);
				if (String.IsNullOrEmpty(payloadFolderUrl))
					throw(new Exception("Data not found"));

				// Dispatch below uses exact, case-sensitive string matches on this value.
				var payloadFormat = CatalogItem.PayloadFormats.GetFromPayload(payloadFolderUrl);		
				if (payloadFormat == "XPUB")
				{
					CurrentViewer = await XReader.OpenViewer(itemId, payloadFolderUrl);
				}
				else if (payloadFormat == "audio-playlist")
				{
					CurrentViewer = await MediaPlaylistViewer.OpenViewer(itemId, payloadFolderUrl);
				}
				else if (payloadFormat == "pdf")
				{
					CurrentViewer = await PdfViewer.OpenViewer(itemId, payloadFolderUrl);
				}
				else if (payloadFormat == "EPUB")
				{
					CurrentViewer = await EpubJsViewer.OpenViewer(itemId, payloadFolderUrl);
				}
				else if (payloadFormat == "HTML")
				{
					CurrentViewer = await HtmlViewer.OpenViewer(itemId, payloadFolderUrl, "HtmlViewer");
                }
				else if (payloadFormat == "Video")
				{
					CurrentViewer = await PubVideoPlayer.OpenViewer(itemId, payloadFolderUrl);
				}
				else if (payloadFormat == "HtmlEmbed")
				{
					CurrentViewer = await PubEmbedPlayer.OpenViewer(itemId, payloadFolderUrl);
				}
				else
				{
					throw (new Exception(string.Format(LocalizedStrings.ThisContentIsNotCompatibleWithThisVersionOfX, LocalizedStrings.AppTitle)));
				}

				// An OpenViewer call may yield null, in which case no tracking, resume preference
				// or ViewerOpened message is produced.
				if (CurrentViewer != null)
				{
					Analytics.Current.TrackEvent("launch_viewer", new Dictionary<string, string>
			        {
						{ "viewerId", CurrentViewer.ViewerIdentifier },
						{ "itemId", itemId },
						{ "sku", item.Sku }
					});
					Analytics.Current.TrackPage("reader", itemId);

					if (App.Config.Shelf.LMS.Enabled)
					{
						LmsService.Current.TrackEventWithName("product_open", item.Sku);
					}

					// Store itemId in preferences to resume in case app is closed
					// (e.g. swipped away on multitasking view)
					PreferencesManager.SetString("CurrentViewerItemId", itemId);

					CatalogManager.AddToRecentItems(item);
					Notifications.SendMessage(Notifications.Message.ViewerOpened, CurrentViewer, Notifications.MessageParameters.Empty);
				}

				App.UpdateSleepLockStatus();
			}
			catch (Exception e)
			{
                throw (e);
            }
			finally
			{
                // The field is cleared before SetResult, so continuations resumed by it, such as
                // CloseViewer, already see no pending transition.
                var launchCs = OpenCloseViewerCompletionSource;
                OpenCloseViewerCompletionSource = null;
                launchCs.SetResult(true);
			}
        }

		public static async Task CloseViewer(bool animated)
        {
			if (IsDisplayingViewer)
			{
				if (CurrentViewer == null)
				{
					// A launch is still opening: wait for it to finish before closing
					await OpenCloseViewerCompletionSource.Task;
					// The launch failed or produced no viewer, so there is nothing to close.
					if (CurrentViewer == null)
						return;
				}
				// This source is completed by OnViewerClosed once the viewer reports it has
				// stopped.
				var cs = OpenCloseViewerCompletionSource = new TaskCompletionSource<bool>();
				await CurrentViewer.CloseViewer();	// -> will call OnViewerClosed which will call SetResult()
				await cs.Task;
			}
		}

		/// <summary>
		/// Clears state only if the reporting viewer is the current one, but completes any pending
		/// source regardless.
		/// </summary>
		public static void OnViewerClosed(IViewer viewer)
		{
			// Called by viewer on StopViewer
			
			if (viewer == CurrentViewer)
            {
				CurrentViewer = null;
                PreferencesManager.RemoveKey("CurrentViewerItemId");
			}

            // The source can be null when a viewer closes itself without a CloseViewer call.
            OpenCloseViewerCompletionSource?.SetResult(true);
            OpenCloseViewerCompletionSource = null;

			App.UpdateSleepLockStatus();
			Notifications.SendMessage(Notifications.Message.ViewerClosed, viewer, Notifications.MessageParameters.Empty);
        }
        #endregion


		#region Per viewer/item preferences (e.g. ShelfViewer, DrawingPad, PubVideoViewer)
		/// <summary>
		/// Values are stored per item id and key under the "ViewersPreferences" name.
		/// </summary>
		private static CatalogItemsPreferences ViewersPreferences = new CatalogItemsPreferences("ViewersPreferences");

		public static void SetViewerPreference(string itemId, string key, string value)
		{
			ViewersPreferences.SetString(itemId, key, value);
		}

		public static string GetViewerPreference(string itemId, string key)
		{
			return ViewersPreferences.GetString(itemId, key);
		}

		/// <summary>
		/// Takes no item id, so the removal is not limited to one item.
		/// </summary>
		public static void ClearViewerPreferencesKey(string key)
		{
			ViewersPreferences.RemoveKeys(key);
		}
		#endregion
    }
}
