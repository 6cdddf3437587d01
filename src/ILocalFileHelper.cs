/*
 * Declares the local file-system operations the app relies on: writing text, copying, moving,
 * deleting and enumerating files and directories, and querying sizes and free disk space.
 */
using System.Collections.Generic;

namespace ValroVan
{
	public interface ILocalFileHelper
	{
		void WriteLocalFile(string path, string text);
		void CopyBundleDirectory(string path, string destNoBundlePath);
		bool DirectoryExists(string path);

		long GetSize(string path);
		void DeleteFile(string path);
		void DeleteDirectory(string path);
        void MoveFile(string fromPath, string toPath);
        void CreateDirectory(string path);

		IEnumerable<string> EnumerateDirectories(string path, bool recursively);
		/// <summary>
		/// searchPattern is null when a caller omits it.
		/// </summary>
		IEnumerable<string> EnumerateFiles(string path, string searchPattern = null);

		/// <summary>
		/// Free space is returned as an unsigned value, so it cannot be negative.
		/// </summary>
		ulong GetAvailableSystemDiskSpace();

		string GetParent(string path);
		bool IsDirectory(string path);

        void CopyDirectory(string sourcePath, string destPath);
        void MoveDirectory(string sourcePath, string destPath);
	}
}
