using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net.Http;
using Xamarin.Forms;

namespace ValroVan
{
	public class PubComm
	{
		#region Life cycle
		/// <summary>
		/// Lazily created single instance, so every caller shares the receiver and the peer lists;
		/// Init drops it, and the next read of Current builds a fresh instance with empty lists and
		/// no receiver.
		/// </summary>
		static PubComm _instance;
		
		public static PubComm Current
		{
			get
			{
				if (_instance == null)
					_instance = new PubComm();
				return _instance;
			}
		}

		Sockets.Plugin.UdpSocketReceiver Receiver;
		const int kPubCommPort = 23582;

		long LastWakeMilliseconds;
		/// <summary>
		/// Time since the last "wake" command; before any wake it reports one day (86,400,000 ms),
		/// so a device never woken reads as idle for a long time.
		/// </summary>
		public long LastWakeElapsedMilliseconds
		{
			get
			{
				if (LastWakeMilliseconds > 0)
					return App.ElapsedMilliseconds - LastWakeMilliseconds;
				return 1000 * 60 * 60 * 24;
			}
		}

		/// <summary>
		/// URLs whose share offer is on screen, used to drop repeated offers for the same URL until
		/// the offer closes.
		/// </summary>
		readonly List<Uri> CurrentDownloadRequests = new List<Uri>();

		/// <summary>
		/// Peer ids kept only in memory for this instance; StopListening(true) empties all three
		/// lists.
		/// </summary>
		List<string> PeersWhitelist = new List<string>();
		List<string> PeersBlacklist = new List<string>();
		List<string> PeersAutoOpenList = new List<string>();

		public PubComm()
		{
		}

		public static void Init()
		{
			_instance = null;
		}
		#endregion


		#region Public methods
		public async Task StartListening()
		{
			// An existing receiver means the handler is already attached, so returning here avoids
			// a second handler and a second bind.
			if (Receiver != null)
				return;

			Receiver = new Sockets.Plugin.UdpSocketReceiver();

			Receiver.MessageReceived +=
				   (sender, args) =>
				   {
					   // Do not interact if there's no valid login session
					   if (Receiver == null ||
								(LoginManager.Mandatory && String.IsNullOrEmpty(LoginManager.CurrentUser)))
						   return;

					   // The last byte is dropped because SendMessage ends every message with
					   // "\0"; e.g. "id\nname\nwake\nDEV\0" becomes four fields.
					   String message = Encoding.UTF8.GetString(args.ByteData, 0, args.ByteData.Length - 1);
					   // Fields follow SendMessage's layout: 0 sender id, 1 sender name, 2
					   // command, then command parameters, where field 3 is the target device id
					   // for every command except "discover".
					   string[] fields = message.Split('\n');
					   if (fields.Count() < 3) return;
					   string peerId = fields[0];
					   string peerName = fields[1];
					   string command = fields[2];
					   if (!command.Equals("discover"))
					   {
						   // commands addressed to one specific device must end with our deviceID (or local identifier)
						   if (fields.Count() < 4 || !fields[3].Equals(App.GetDeviceID()))
							   return;
					   }

					   // Ignore PubComm from blacklisted peers
					   if (!String.IsNullOrEmpty(peerId) && PeersBlacklist.Contains(peerId))
						   return;

					   // Commands change UI state and the shared lists, so they run on the main
					   // thread rather than on the socket callback.
					   Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
						   {
							   switch (command)
							   {
								   case "discover":
									   // The reply goes straight back to the sender's address and
									   // port instead of being broadcast.
									   OnDiscover(args.RemoteAddress, int.Parse(args.RemotePort));
									   break;
								   case "wake":
									   LastWakeMilliseconds = App.ElapsedMilliseconds;
									   App.UpdateSleepLockStatus();
									   break;
								   case "payloadready":
									   {
										   // "payloadready" needs fields 4–9 (user name, title,
										   // id, path, port, size); field 10, the format, is
										   // optional.
										   if (fields.Count() < 10) return;

										   string url = "http://" + args.RemoteAddress + ":" + fields[8] + "/";
										   url = Path.Combine(url, fields[7]);
										   // A size that is not a valid UInt32 drops the message,
										   // which caps an offer at about 4 GiB.
										   if (!UInt32.TryParse(fields[9], out UInt32 bytesToDownload)) return;
										   // The argument order differs from the field order:
										   // field 5 is the title, 6 the id, and 4 the user name.
										   OnCatalogItemReady(fields[5], fields[6], fields[4], peerId, peerName, url, fields.Length > 10 ? fields[10] : null, bytesToDownload);
									   }
									   break;
							   }
						   });
				   };
			try
			{
				await Receiver.StartListeningAsync(kPubCommPort);
				// After binding, the device announces itself to the local network with the same
				// "hello" that OnDiscover sends to a single peer.
				await BroadcastMessage("hello", new List<string> { "valrovan", App.Config.Shelf.Id });
			}
			catch (Exception)
			{
				// A receiver that could not listen is let go, so a later call listens again.
				await StopListening(false);
			}
		}

		/// <summary>
		/// Receiver is cleared in finally, so even a failed stop leaves it null, and the message
		/// handler then ignores any late datagrams.
		/// </summary>
		public async Task StopListening(bool forgetPreferences)
		{
			if (Receiver != null)
			{
				try
				{
					await Receiver.StopListeningAsync();
				}
				catch (Exception)
				{
					;
				}
				finally
				{
					var receiver = Receiver;
					Receiver = null;
					receiver?.Dispose();
				}
			}

			if (forgetPreferences)
			{
				PeersWhitelist.RemoveAll(x => true);
				PeersBlacklist.RemoveAll(x => true);
				PeersAutoOpenList.RemoveAll(x => true);
			}
		}
		#endregion


		#region Network activity


		/// <summary>
		/// Prepends sender id, display name and command to the caller's list, which is changed in
		/// place, then sends one UTF-8 datagram; nothing is sent while not listening, and send
		/// errors are ignored.
		/// </summary>
		async Task SendMessage(string address, int port, string command, List<String> parameters = null)
		{
			if (Receiver == null)
				return;

			if (parameters == null)
				parameters = new List<string>();

			parameters.Insert(0, App.GetDeviceID());
			// Other app idioms add the app title to the name, so peers can tell the apps apart.
			if (App.CurrentIdiom == App.Idiom.PubReader)
				parameters.Insert(1, App.GetDeviceName());
			else
				parameters.Insert(1, App.GetDeviceName() + " (" + LocalizedStrings.AppTitle + ")");
			parameters.Insert(2, command);

			String message = String.Join("\n", parameters) + "\0";
			try
			{

				await Receiver.SendToAsync(Encoding.UTF8.GetBytes(message), address, port);
			}
			catch (Exception)
			{
				;
			}
		}

		#endregion


		#region Broadcast messages
		/// <summary>
		/// Broadcasts use the same port the receiver listens on, so every listening peer gets them.
		/// </summary>
		async Task BroadcastMessage(string command, List<String> parameters = null)
		{
			await SendMessage(App.GetBroadcastAddress(), kPubCommPort, command, parameters);
		}

		async Task OnDiscover(string remoteAddress, int remotePort)
		{
			await SendMessage(remoteAddress, remotePort, "hello", new List<string> { "valrovan", App.Config.Shelf.Id });
		}

		/// <summary>
		/// Filters the offer (format, duplicate URL, identical fetch already running), then either
		/// fetches at once for whitelisted peers or shows an accept/decline popup.
		/// </summary>
		async Task OnCatalogItemReady(string catalogItemTitle, string catalogItemId, string peerUserName, string peerId, string peerName, string url, string format, UInt64 bytesToDownload)
        {
			// Check if ValroVan supports new format (e.g. XPUB)
			if (!String.IsNullOrEmpty(format) && !ViewerManager.IsPayloadFormatSupported(format))
			{
				UIManager.Current.DisplayAlert(string.Format(LocalizedStrings.ErrorFetchingX, catalogItemTitle),
						string.Format(LocalizedStrings.ThisContentIsNotCompatibleWithThisVersionOfX, LocalizedStrings.AppTitle), null);
				return;
			}

			Uri providedURL;
			// A malformed URL or one already being offered ends the call silently.
			try
			{
				providedURL = new Uri(url);
				if (CurrentDownloadRequests.Contains(providedURL))
					return;
			}
			catch (Exception)
			{
				return;
			}


			string coverImageURL = Path.Combine(url, "cover.jpg");

			var payloadDownloadUrl = Path.Combine(url, "BookPayload.zip");

			// Remove invalid characters from catalogItemId
			Regex rgx = new Regex("[^\\w]");		// alphanumeric
			// Non-word characters are removed before prefixing, e.g. "ab-12 c" becomes
			// "PubComm_ab12c"; two ids that differ only in such characters map to one item.
			catalogItemId = rgx.Replace(catalogItemId, "");
			catalogItemId = "PubComm_" + catalogItemId;

			var item = new CatalogItem(catalogItemId)
			{
				Title = catalogItemTitle,
				CoverImage = coverImageURL,
				FileSizeMB = (double)bytesToDownload / (1024.0 * 1024.0)
			};
			if (!String.IsNullOrEmpty(format))
				item.PayloadFormat = format;


            // If another reader is trying to send the same item we're currently fetching, just ignore this new attempt
            if (CatalogManager.IsItemBeingFetched(catalogItemId))
            {
                var pendingCatalogItemOperation = CatalogManager.GetCatalogItemCurrentOperation(catalogItemId);
                if (pendingCatalogItemOperation != null)
                {
                    if (pendingCatalogItemOperation is CatalogOperationFetchItemFromUrl)
                    {
                        if ((pendingCatalogItemOperation as CatalogOperationFetchItemFromUrl).PayloadDownloadUrl.Equals(payloadDownloadUrl))
                        {
                            return;
                        }
                    }
                }
            }

            // Whitelisted peers skip the dialog, and their URL is never added to
            // CurrentDownloadRequests.
            if (!String.IsNullOrEmpty(peerId) && PeersWhitelist.Contains(peerId))
            {
            	await FetchItemFromUrl(payloadDownloadUrl, item, PeersAutoOpenList.Contains(peerId));
            	return;
            }

            // The URL is marked as offered until Decline, Accept or the page disappearing removes
            // it.
            CurrentDownloadRequests.Add(providedURL);


			// Five rows: message, cover filling the remaining height, two switches, and a 60-unit
			// button row split into two columns.
			var dialog = new Grid
			{
				ColumnSpacing = 1,
				RowSpacing = 1,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				RowDefinitions =
				{
					new RowDefinition{Height = GridLength.Auto},
					new RowDefinition{Height = new GridLength(1, GridUnitType.Star)},
					new RowDefinition{Height = GridLength.Auto},
					new RowDefinition{Height = GridLength.Auto},
					new RowDefinition{Height = new GridLength(60)}
				},
				Padding = new Thickness(1, 1)

			};

			dialog.Children.Add(new Label
			{
				Text = String.Format(LocalizedStrings.UserXwantsToShareYwithYou, peerUserName, catalogItemTitle),
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Center,
				Margin = new Thickness(10, 12, 10, 0)
			}, 0, 2, 0, 1);

			var coverImage = new Image
			{
				Source = Xamarin.Forms.ImageSource.FromUri(new Uri(coverImageURL)),
				Margin = new Thickness(10)
			};
			AutomationProperties.SetIsInAccessibleTree(coverImage, false);
			dialog.Children.Add(coverImage, 0, 2, 1, 2);

			// Starts toggled when this peer was already set to open automatically.
			var openAutomaticallySwitch = new WelteLix.SwitchWithLabel
			{
				Text = LocalizedStrings.OpenAutomatically,
				Padding = new Thickness(10, 6),
				BackgroundColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				IsToggled = PeersAutoOpenList.Contains(peerId)
			};
			dialog.Children.Add(openAutomaticallySwitch, 0, 2, 2, 3);



			var dontAskAgainSwitch = new WelteLix.SwitchWithLabel
			{
				Text = LocalizedStrings.DontAskAgain,
				Padding = new Thickness(10, 6),
				BackgroundColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				MinimumHeightRequest = 55
			};
			dialog.Children.Add(dontAskAgainSwitch, 0, 2, 3, 4);

			dialog.Children.Add(new Button
			{
				Text = LocalizedStrings.Decline,
				TextColor = Color.Red,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
				BackgroundColor = Color.White,
				BorderWidth = 0,
				BorderRadius = 0,
				Command = new Command(async () =>
				{
					// Declining with "don't ask again" blacklists the peer, so the message handler
					// drops all its later messages.
					if (dontAskAgainSwitch.IsToggled)
						PeersBlacklist.Add(peerId);
					await dialog.PopParentPageAsync();
					CurrentDownloadRequests.Remove(providedURL);
				})
			}, 0, 4);

			dialog.Children.Add(new Button
			{
				Text = LocalizedStrings.Accept,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				BackgroundColor = Color.White,
				BorderWidth = 0,
				BorderRadius = 0,
				Command = new Command(async () =>
				{
					// Accepting with "don't ask again" whitelists the peer, and the auto-open list
					// is made to match the switch either way.
					if (dontAskAgainSwitch.IsToggled)
						PeersWhitelist.Add(peerId);
					if (openAutomaticallySwitch.IsToggled)
					{
						// Add peerId to open automatically if it's not defined
						if (!PeersAutoOpenList.Contains(peerId))
							PeersAutoOpenList.Add(peerId);
					}
					else
					{
						// Remove peerId from open automatically if it's defined
						if (PeersAutoOpenList.Contains(peerId))
							PeersAutoOpenList.Remove(peerId);
					}

					await dialog.PopParentPageAsync();
					CurrentDownloadRequests.Remove(providedURL);
					await FetchItemFromUrl(payloadDownloadUrl, item, openAutomaticallySwitch.IsToggled);
				})
			}, 1, 4);

			var frame = new Frame()
			{
				Padding = 0,
				HasShadow = true,
				OutlineColor = Color.Transparent,
				BackgroundColor = Color.FromHex("dfe3e8"),	
				Content = dialog,
			};

			// If it's displaying a viewer, close it without animation and restart modal animation
			if (ViewerManager.IsDisplayingViewer)
			{
				// Both branches clear navigation; after closing a viewer there is a one-second
				// pause before the popup appears.
				await UIManager.Current.ClearNavigation(true);
				await Task.Delay(1000);
			}
			else
			{
				await UIManager.Current.ClearNavigation(true);
			}
			await UIManager.Current.PushPopup(frame);
			// An offer closed otherwise than by its buttons (Back, a tap outside, a newer offer)
			// lets its URL be offered again.
			Element offerPage = frame;
			// Walks up the parents to the page hosting the frame; if no page is found, only the
			// buttons release the URL.
			while (offerPage != null && !(offerPage is Page))
				offerPage = offerPage.Parent;
			if (offerPage is Page page)
				page.Disappearing += (s, e) => CurrentDownloadRequests.Remove(providedURL);


		}

		/// <summary>
		/// Closes any viewer, shows the library page, then half a second later starts the fetch;
		/// returning false makes the timer fire once, and a refused operation shows its message.
		/// </summary>
		async Task FetchItemFromUrl(string payloadDownloadUrl, CatalogItem item, bool openAutomatically)
		{
			if (ViewerManager.IsDisplayingViewer)
			{
				await ViewerManager.CloseViewer(true);
			}
			await UIManager.Current.PresentLibraryDevicePage(true);
			Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
			{
				// Install new item
				string messageTitle;
				string messageBody;
				if (!CatalogManager.TryRunOperation(new CatalogOperationFetchItemFromUrl(payloadDownloadUrl, item) { OpenAutomatically = openAutomatically },
													out messageTitle, out messageBody))
				{
					UIManager.Current.DisplayAlert(messageTitle, messageBody, null);
				}
				return false;
			});
		}
		#endregion


		#region Queued item download

		/// <summary>
		/// Reads "metadata.json" under the URL and schedules the offer; true means only that the
		/// offer was scheduled, not that it was accepted or downloaded.
		/// </summary>
		public async Task<bool> CheckUrl(String url)
        {
			string metadataStr;
			using (HttpClient client = new HttpClient())
			{
				var response = await client.GetAsync(Path.Combine(url, "metadata.json"));
				if (!response.IsSuccessStatusCode)
					return false;
				metadataStr = await response.Content.ReadAsStringAsync();
				if (metadataStr.Length == 0)
					return false;
			}

			string catalogItemTitle;
			string catalogItemId;
			string peerUserName;
			string peerId;
			string peerName;
			string format;
			UInt64 bytesToDownload;

			try
			{
				var metadata = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<String, String>>(metadataStr);
				if (metadata == null)
					return false;

				// Any missing key throws inside the try and returns false, so all seven keys are
				// required.
				catalogItemTitle = metadata["title"];
				catalogItemId = metadata["id"];
				peerUserName = metadata["peerUserName"];
				peerId = metadata["peerId"];
				peerName = metadata["peerName"];
				format = metadata["format"];
				// "SCEpubReader" is treated as no format, so OnCatalogItemReady skips its
				// compatibility check.
				if (format != null && format.Equals("SCEpubReader"))
					format = null;
				// The size is parsed as UInt32 like the UDP path, so larger values fail and return
				// false.
				bytesToDownload = UInt32.Parse(metadata["size"]);
			}
			catch (Exception)
			{
				return false;
			}

			// Schedule an asynchronous call of OnCatalogItemReady 
			Device.StartTimer(TimeSpan.FromSeconds(0.1), () =>
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					await OnCatalogItemReady(catalogItemTitle, catalogItemId, peerUserName, peerId, peerName, url, format, bytesToDownload);
				});
				return false;
			});

			return true;
		}
		#endregion
	}
}
