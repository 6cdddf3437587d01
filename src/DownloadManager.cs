using System.Collections.Generic;
using XLabs.Ioc;

namespace ValroVan
{
	public class DownloadManager
	{
		public interface INativeHelper
		{
			void GetInterruptedDownloads(out IEnumerable<string> completedDownloads, out IEnumerable<IFileBackgroundDownloader> orphanedDownloads);
		}
		static INativeHelper CurrentNativeHelper;


		public static DownloadManager Current { get; private set; }

		public DownloadManager()
		{
		}

		public static void Init()
		{
			Current = new DownloadManager();
			CurrentNativeHelper = Resolver.Resolve<INativeHelper>();
		}

		/// <summary>
		/// Guards the one-time native query; it is per instance, so calling Init again creates a
		/// fresh instance and allows a second query.
		/// </summary>
		private bool gotInterruptedDownloads = false;

		// Native downloaders can send data to us calling this method.
		// Also, we are required to call this method when we start up in order for pending downloads to resume.
		public void GetInterruptedDownloads(out IEnumerable<string> completedDownloads, out IEnumerable<IFileBackgroundDownloader> orphanedDownloads)
		{
			// Later calls get empty lists, so interrupted downloads are handed out only once and
			// are not resumed twice.
			if (gotInterruptedDownloads)
			{
				completedDownloads = new List<string>();
				orphanedDownloads = new List<IFileBackgroundDownloader>();
				return;
			}

			// Needs Init to have run first; without a resolved native helper this call fails.
			CurrentNativeHelper.GetInterruptedDownloads(out completedDownloads, out orphanedDownloads);
			gotInterruptedDownloads = true;
		}

		public static IFileDownloader MakeFileDownloader()
		{
			return Resolver.Resolve<IFileDownloader>();
		}

		public static IFileBackgroundDownloader MakeFileBackgroundDownloader()
		{
			return Resolver.Resolve<IFileBackgroundDownloader>();
		}
	}
}
