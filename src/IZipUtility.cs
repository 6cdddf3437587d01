/*
 * Declares an asynchronous unzip operation that reports progress as a double, signals completion,
 * and reports errors as strings.
 */
using System;

namespace ValroVan
{
	public interface IZipUtility
	{
		event EventHandler<double> ProgressChanged;
		event EventHandler Completed;
		event EventHandler<string> Error;

		string Source { get; }
		string Destination { get; }

		void UnZipFileAsync(string source, string destination);
	}
}
