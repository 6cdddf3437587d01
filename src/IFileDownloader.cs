/*
 * Declares a plain URL-to-destination download with progress, completion and error events, plus a
 * flag for keeping partial files when an error occurs.
 */
using System;

namespace ValroVan
{
	public interface IFileDownloader
	{
		event EventHandler<FileOperationProgress> DownloadProgressChanged;
		event EventHandler DownloadCompleted;
		event EventHandler<string> DownloadError;

		string Url { get; }
		string Destination { get; }
		bool KeepPartialDownloadFileOnError { get; set; } 

		void DownloadFileAsync(string url, string destination);
		void CancelAsync();
	}

}
