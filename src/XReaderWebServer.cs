/*
 * Runs a loopback EmbedIO HTTP server as a process-wide singleton. Init creates Current, picks a
 * port and copies the reader resources when they are outside the app resources folder. Start
 * records the serving settings and launches a background loop that rebuilds and reruns the server
 * until its token is cancelled. Pause cancels and disposes; Stop also drops the singleton and
 * resets the module's request cache. AwaitUntilReady polls IsStarting and IsRunning, which the
 * caller thread and the background loop share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unosquare.Labs.EmbedIO;
using System.Threading;
using Unosquare.Labs.EmbedIO.Modules;
using System.Threading.Tasks;
using System.Net.Sockets;
using Xamarin.Forms;
using System.Net;
using System.Linq;
using Acr.UserDialogs;
using System.Net.Http;

namespace ValroVan
{
	internal class XReaderWebServer
	{
        /// <summary>
        /// Static, so a port chosen by Init is used by every later Start until Init runs again.
        /// </summary>
        static int WebServerDefaultPort = 6163;
		string Url { get; set; }
		string ServingFromDirectory { get; set; }
        byte[] DecryptionKey { get; set; }
        List<string> ExtensionsExemptFromMandatoryUserAgentCheck { get; set; }

		bool UseCustomWebServerModule { get; set; }
		CancellationTokenSource WebServerRunCancellationTokenSource { get; set; }
		WebServer Server { get; set; }

		bool IsStarting { get; set; }
		bool IsRunning { get; set; }

		public static XReaderWebServer Current { get; private set; }
		public static bool IsInited { get; private set; }

        public static void Init(string resourcesFolder = null)
		{
            Current = new XReaderWebServer();

			if (Device.RuntimePlatform == Device.UWP)
			{
				// Probes 6163 to 6169 in order and keeps the first port that binds, releasing it
				// for the server; with 6163 busy, 6164 is chosen.
				for (int port = 6163; port <= 6169; port++)
				{
					TcpListener l = new TcpListener(IPAddress.Loopback, port);
					try
					{
						l.Start();
					}
					catch (Exception) 
					{
						continue; 
					}

					if (port <= 6169)
					{
						l.Stop();
						WebServerDefaultPort = port;
						break; 
					}
					else
					{
						throw new Exception("Sorry, no TCP ports available, please restart your computer and try again"); 
					}
				}
			}
			else
			{
				// Binding port 0 lets the OS choose a free port, which is read back and released
				// so the web server can take it.
				TcpListener l = new TcpListener(IPAddress.Loopback, 0);
				l.Start();

				int randomAvailablePort = ((IPEndPoint)l.LocalEndpoint).Port;

				l.Stop();

                WebServerDefaultPort = randomAvailablePort;
			}

            // Case-insensitive prefix test: a library copy such as LibraryFolder/XReaderResources
            // is filled from the bundle, while a folder inside AppResourcesFolder is served where
            // it is.
            if (!string.IsNullOrEmpty(resourcesFolder) &&!resourcesFolder.StartsWith(FileManager.AppResourcesFolder, StringComparison.CurrentCultureIgnoreCase))
            {
                FileManager.CopyBundleDirectory(Path.GetFileName(resourcesFolder), resourcesFolder);
            }

            IsInited = true;
        }

		/// <summary>
		/// Wait for web server to come online. Restart server if it's not coming online
		/// </summary>
		/// <returns>The until ready.</returns>
		public static async Task<bool> AwaitUntilReady()
		{
			if (Current == null)
			{
				return false;
			}

			// Returns true once ready. While the server is starting, it waits 100 ms; otherwise it
			// restarts with the stored settings, or returns false when no serving directory is
			// stored.
			while (!Current.IsReady())
			{
				if (!Current.IsStarting)
				{
					if (string.IsNullOrEmpty(Current.ServingFromDirectory))
					{
						return false;
					}

					Current.Restart();
				}
				else
				{
					await Task.Delay(100);
				}
			}

            return true;
        }

		public string Start(string path, List<string> extensionsExemptFromMandatoryUserAgentCheck = null)
		{
            return Start(path, useCustomWebServerModule: true, decryptionKey: null, extensionsExemptFromMandatoryUserAgentCheck: extensionsExemptFromMandatoryUserAgentCheck);
		}

		private string Start(string path, bool useCustomWebServerModule, byte[] decryptionKey, List<string> extensionsExemptFromMandatoryUserAgentCheck)
		{
			IsStarting = true;

			UseCustomWebServerModule = useCustomWebServerModule;
			ServingFromDirectory = path;
            DecryptionKey = decryptionKey;
            ExtensionsExemptFromMandatoryUserAgentCheck = extensionsExemptFromMandatoryUserAgentCheck;

			// The URL is returned before the background loop has the server listening;
			// AwaitUntilReady waits for that.
			Url = string.Format("http://127.0.0.1:{0}/", WebServerDefaultPort);

			var runCancellationTokenSource = new CancellationTokenSource();
			WebServerRunCancellationTokenSource = runCancellationTokenSource;

			// Each pass disposes the previous server and builds a new one from the current
			// properties, so a key set later is kept across reruns. When RunAsync returns without
			// cancellation, the loop starts another server.
			Task.Run(async () =>
			{
				while (!runCancellationTokenSource.Token.IsCancellationRequested)
				{
					IsStarting = true;
					Server?.Dispose();

					Server = new WebServer(new WebServerOptions(Url) { Mode = HttpListenerMode.Microsoft });

                    // required for cookies
					Server.RegisterModule(new LocalSessionModule());

					if (UseCustomWebServerModule)
					{
						var customModule = new XReaderWebServerModule(ServingFromDirectory);
                        customModule.DecryptionKey = DecryptionKey;
                        customModule.ExtensionsExemptFromMandatoryUserAgentCheck = ExtensionsExemptFromMandatoryUserAgentCheck;

						Server.RegisterModule(customModule);
					}
					else
					{
						Server.RegisterModule(new StaticFilesModule(ServingFromDirectory));
						Server.Module<StaticFilesModule>().UseRamCache = true;
						Server.Module<StaticFilesModule>().ClearRamCache();
					}

					IsStarting = false;
					IsRunning = true;
					await Server.RunAsync(); // blocking

					IsRunning = false;
					IsStarting = false;
				}
			}, runCancellationTokenSource.Token);

			return Url;
		}

		/// <summary>
		/// Flags are cleared first so IsReady reports false at once; then the loop's token is
		/// cancelled and the server is disposed and dropped.
		/// </summary>
		public void Pause()
		{
			IsRunning = false;
			IsStarting = false;

			if (WebServerRunCancellationTokenSource == null)
				return;

			if (Server == null)
				return;

			WebServerRunCancellationTokenSource.Cancel();
			Server.Dispose();
			Server = null;
		}

		/// <summary>
		/// Besides pausing, resets the static state, so the next caller goes through Init and the
		/// module starts with an empty request cache.
		/// </summary>
		public void Stop()
		{
			Pause();

			// fight back at GC
			IsInited = false;
			Current = null;
            XReaderWebServerModule.CachedRequests = new Dictionary<string, XReaderWebServerModule.CachedRequest>();
		}

		void Restart()
		{
			if (string.IsNullOrEmpty(ServingFromDirectory))
			{
				return;
			}

			Start(ServingFromDirectory, UseCustomWebServerModule, DecryptionKey, ExtensionsExemptFromMandatoryUserAgentCheck);
		}

		/// <summary>
		/// Ready only when a token source and a server both exist and the loop has marked the
		/// server running.
		/// </summary>
		bool IsReady()
		{
			if (WebServerRunCancellationTokenSource == null || Server == null)
			{
				IsRunning = false;
			}

            return IsRunning;
		}

        /// <summary>
        /// The key is stored for future rebuilds and, if a server exists, pushed into its
        /// registered XReaderWebServerModule.
        /// </summary>
        public void SetDecryptionKey(byte[] decryptionKey)
        {
            DecryptionKey = decryptionKey;

            if (Server == null)
            {
                return;
            }

            var customModule = Server.Modules.FirstOrDefault(m => m is XReaderWebServerModule);
            if (customModule != null)
            {
                ((XReaderWebServerModule)customModule).DecryptionKey = decryptionKey;
            }
        }
	}
}
