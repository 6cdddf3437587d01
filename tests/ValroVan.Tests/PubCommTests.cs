using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class PubCommTests
    {
        const int PubCommPort = 23582;
        readonly AppFixture app;

        public PubCommTests(AppFixture app) => this.app = app;

        /// <summary>Turns authoring mode on or off as a user does: About, a double tap on the icon, the debug menu's entry.</summary>
        void SetAuthoringMode(bool on)
        {
            app.Tap("DisplayAboutScreen");
            app.WaitUntil(() => AppFixture.Shown<ShelfAboutView>() != null);
            StandIn.Host.QueueAnswer("Turn Authoring Mode " + (on ? "ON" : "OFF"));
            app.OnMain(() =>
            {
                var icon = Find<Image>(AppFixture.Shown<ShelfAboutView>(), image => image.GestureRecognizers.OfType<TapGestureRecognizer>().Any(g => g.NumberOfTapsRequired == 2));
                icon.GestureRecognizers.OfType<TapGestureRecognizer>().First().Command.Execute(null);
            });
            app.WaitUntil(() => App.AuthoringMode == on);
            app.OnMain(() => Application.Current.MainPage.Navigation.PopToRootAsync(false));
        }

        static T Find<T>(Element element, Func<T, bool> match) where T : Element
        {
            if (element is T found && match(found)) return found;
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                var inChild = Find(child, match);
                if (inChild != null) return inChild;
            }
            return null;
        }

        /// <summary>The share offer in front, once shown (read it on the main thread).</summary>
        static Page ShareOffer()
        {
            var navigation = Application.Current.MainPage.Navigation;
            Page front = PopupNavigation.Instance.PopupStack.LastOrDefault() ?? navigation.ModalStack.LastOrDefault() ?? navigation.NavigationStack.LastOrDefault();
            return Find<Button>(front, button => button.Text == LocalizedStrings.Accept) != null ? front : null;
        }

        static void Send(UdpClient peer, string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message + "\0");
            peer.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, PubCommPort));
        }

        static string Receive(UdpClient peer, int milliseconds = 5000)
        {
            var received = peer.ReceiveAsync();
            return received.Wait(milliseconds) ? Encoding.UTF8.GetString(received.Result.Buffer) : null;
        }

        static UdpClient NewPeer() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        /// <summary>Serves the server's built html-notes payload as BookPayload.zip under /shared/ on a free loopback port.</summary>
        static HttpListener ServePayload(string payloadZip, out int port)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    if (context.Request.Url.AbsolutePath == "/shared/BookPayload.zip")
                    {
                        var bytes = File.ReadAllBytes(payloadZip);
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void InAuthoringModeDiscoverIsAnsweredAndASharedPayloadIsFetchedIntoTheLibrary()
        {
            var zip = Path.Combine(app.Server.DataFolder, "www", "payloads", "html-notes.zip");
            using var server = ServePayload(zip, out int port);
            using var peer = NewPeer();
            SetAuthoringMode(true);
            try
            {
                var deviceId = app.OnMain(() => App.GetDeviceID());
                var expectedHello = app.OnMain(() => string.Join("\n", deviceId, $"{App.GetDeviceName()} ({LocalizedStrings.AppTitle})", "hello", "valrovan", App.Config.Shelf.Id) + "\0");
                Send(peer, "peer-1\nAuthor Desk\ndiscover");
                Assert.Equal(expectedHello, Receive(peer));

                Send(peer, $"peer-1\nAuthor Desk\npayloadready\n{deviceId}\nAnna\nShared Notes\nshared-notes\nshared\n{port}\n{new FileInfo(zip).Length}\nHTML");
                app.WaitUntil(() => ShareOffer() != null);
                app.OnMain(() =>
                {
                    Find<WelteLix.SwitchWithLabel>(ShareOffer(), toggle => toggle.Text == LocalizedStrings.OpenAutomatically).IsToggled = true;
                    Find<Button>(ShareOffer(), button => button.Text == LocalizedStrings.Accept).Command.Execute(null);
                });
                app.WaitUntil(() => CatalogManager.GetItemStatus("PubComm_sharednotes") == CatalogItem.Status.Readable);
                app.WaitUntil(() => AppFixture.Shown<HtmlViewerPage>() != null);

                Assert.Equal(("Shared Notes", "HTML"), app.OnMain(() => (CatalogManager.GetItem("PubComm_sharednotes").Title, CatalogItem.PayloadFormats.GetFromPayload(CatalogManager.LibraryCatalog.GetItemPayloadFolder("PubComm_sharednotes")))));
                Assert.IsType<ShelfLibraryContainerPage>(app.OnMain(() => Application.Current.MainPage.Navigation.NavigationStack.Last()));
            }
            finally
            {
                app.OnMain(() => AppFixture.Shown<HtmlViewerPage>()?.ViewModel.CloseReaderCommand.Execute(null));
                app.WaitUntil(() => ViewerManager.CurrentViewer == null);
                app.OnMain(() => CatalogManager.LibraryCatalog.Remove("PubComm_sharednotes"));
                SetAuthoringMode(false);
            }

            Send(peer, "peer-1\nAuthor Desk\ndiscover");
            Assert.Null(Receive(peer, 500));
        }

        [Fact]
        public void MessagesForAnotherDeviceAreIgnoredUnsupportedFormatsRefusedAndADeclinedPeerCanBeIgnoredForGood()
        {
            using var peer = NewPeer();
            using var otherPeer = NewPeer();
            SetAuthoringMode(true);
            try
            {
                var deviceId = app.OnMain(() => App.GetDeviceID());
                int start = app.Screen.Length;
                Send(peer, $"peer-2\nAuthor Desk\npayloadready\n{deviceId}\nAnna\nMap\nmap\nshared\n9\na hundred\nHTML");
                Send(peer, "peer-2\nAuthor Desk\npayloadready\nSELDEMEX-another-device\nAnna\nMap\nmap\nshared\n9\n100\nHTML");
                Send(peer, $"peer-2\nAuthor Desk\npayloadready\n{deviceId}\nAnna\nOld Book\nold-book\nshared\n9\n100\nSCEpubReader");
                app.WaitUntil(() => app.Screen.Any(line => line.Contains(string.Format(LocalizedStrings.ErrorFetchingX, "Old Book"))));
                Assert.Null(app.OnMain(() => ShareOffer()));

                Send(peer, $"peer-2\nAuthor Desk\npayloadready\n{deviceId}\nAnna\nMap\nmap\nshared\n9\n100\nHTML");
                app.WaitUntil(() => ShareOffer() != null);
                Assert.DoesNotContain(app.Screen.Skip(start), line => line.StartsWith("Unhandled exception"));
                // An offer closed with Back comes again when the peer sends it again.
                app.OnMain(() => Application.Current.MainPage.Navigation.PopAsync());
                app.WaitUntil(() => ShareOffer() == null);
                Send(peer, $"peer-2\nAuthor Desk\npayloadready\n{deviceId}\nAnna\nMap\nmap\nshared\n9\n100\nHTML");
                app.WaitUntil(() => ShareOffer() != null);
                app.OnMain(() =>
                {
                    var offer = ShareOffer();
                    Assert.NotNull(Find<Label>(offer, label => label.Text == string.Format(LocalizedStrings.UserXwantsToShareYwithYou, "Anna", "Map")));
                    Find<WelteLix.SwitchWithLabel>(offer, toggle => toggle.Text == LocalizedStrings.DontAskAgain).IsToggled = true;
                    Find<Button>(offer, button => button.Text == LocalizedStrings.Decline).Command.Execute(null);
                });
                app.WaitUntil(() => ShareOffer() == null);

                Send(peer, "peer-2\nAuthor Desk\ndiscover");
                Send(otherPeer, "peer-3\nOther Desk\ndiscover");
                Assert.NotNull(Receive(otherPeer));
                Assert.Equal(0, peer.Available);
            }
            finally
            {
                SetAuthoringMode(false);
            }
        }

        [Fact]
        public void ListeningBlockedByABusyPortStartsOnResume()
        {
            using var peer = NewPeer();
            using (new UdpClient(new IPEndPoint(IPAddress.Any, PubCommPort)))
                SetAuthoringMode(true);
            try
            {
                app.OnMain(() => app.Activity.PerformPause());
                app.OnMain(() => app.Activity.PerformResume());

                Send(peer, "peer-4\nAuthor Desk\ndiscover");
                Assert.NotNull(Receive(peer));
            }
            finally
            {
                SetAuthoringMode(false);
            }
        }
    }
}
