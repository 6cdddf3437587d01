/*
 * Declares a titled background download: start it with DownloadFileAsync, follow its progress,
 * completion and error events, and stop it with CancelAsync.
 */
using System;

namespace ValroVan
{
    public interface IFileBackgroundDownloader
	{
		event EventHandler<FileOperationProgress> DownloadProgressChanged;
		event EventHandler DownloadCompleted;
		event EventHandler<string> DownloadError;

		string Url { get; }
		string Destination { get; }

		void DownloadFileAsync(string title, string url, string destinationFileName, long expectedDownloadSize = 1);
		void CancelAsync();
	}
}
