/*
 * Handles the app's file and folder access, mostly by forwarding to a platform file helper and a
 * folder-path provider that are resolved from the IoC container. On Android, paths under the asset
 * prefix are read through the asset manager instead of the file system. Reading, existence checks,
 * image loading and copying all reach those assets through GetStream. Most folder properties
 * create their directory each time they are read, so callers get a path that exists. Higher-level
 * helpers search unzipped folders, clear directories selectively and cache a remote text file
 * locally.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using XLabs.Ioc;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;

namespace ValroVan
{
	public static class FileManager
	{
        /// <summary>
        /// Prefix that marks a path as a packaged Android asset; AppResourcesFolder returns it, so
        /// paths built from that folder take the asset branches below.
        /// </summary>
        public const string AndroidAssetsPath = "/android_asset/";

		public static string AppDataFolder
		{
			get
			{
        string path = folderPaths.GetAppData();
                CreateDirectory(path);
				return path;
			}
		}

		public static string AppResourcesFolder
		{
			get
			{
				return AndroidAssetsPath;
			}
		}

        public static bool IsAndroidAsset(string path)
        {
            // On other platforms a path with this prefix is treated as an ordinary file path.
            return Device.RuntimePlatform == Device.Android && path.StartsWith(AndroidAssetsPath, StringComparison.InvariantCulture);
        }

        public static string GetAndroidAssetManagerPath(string path)
        {
            // Drops the prefix, so "/android_asset/themes/a.css" becomes "themes/a.css", the
            // relative form the asset manager opens.
            return path.Substring(AndroidAssetsPath.Length);
        }

        public static Stream GetStream(string path)
        {
            if(IsAndroidAsset(path))
            {
                path = GetAndroidAssetManagerPath(path);
                return global::Android.App.Application.Context.Assets.Open(path, global::Android.Content.Res.Access.Random);
            }

            // Opens the file read-only with shared read access; the caller owns the returned
            // stream and must dispose it.
            return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

		#region Public Paths

		public static string AppExternalDataFolder
		{
			get
			{
				string path = folderPaths.GetAppExternalData();
				CreateDirectory(path);
				return path;
			}
		}


		public static string CatalogsFolder
		{
			get
			{
				string path = Path.Combine(AppDataFolder, "Catalogs");
				CreateDirectory(path);
				return path;
			}
		}

		public static string DownloadsFolder
		{
			get
			{
				string path = Path.Combine(AppExternalDataFolder, "Downloads");
				CreateDirectory(path);
				return path;
			}
		}

		public static string PreferencesFolder
		{
			get
			{
					string path = Path.Combine(AppExternalDataFolder, "Preferences");
					CreateDirectory(path);
					return path;
			}
		}

		public static string IncomingFolder
		{
			get
			{
				string path = Path.Combine(AppExternalDataFolder, "Incoming");
				CreateDirectory(path);
				return path;
			}
		}

		public static string HybridWebViewContentsFolder
		{
			get
			{
				string path = folderPaths.GetHybridWebViewContentsFolder();
				// The directory is created only on iOS; on other platforms the path is returned as
				// it is and may not exist.
				Device.OnPlatform(iOS: () => CreateDirectory(path));
				return path;
			}
		}

		public static string ThemesFolder
		{
			get
			{
				string path = Path.Combine(HybridWebViewContentsFolder, "Themes");
				Device.OnPlatform(iOS: () => CreateDirectory(path));
				return path;
			}
		}

		public static string LibraryFolder
		{
			get
			{
				string path = Path.Combine(AppDataFolder, "Library");
				CreateDirectory(path);
				return path;
			}
		}

		#endregion

		#region Read and Write

		public static string ReadLocalFile(string path)
        {
            if (IsAndroidAsset(path))
            {
                using (StreamReader sr = new StreamReader(GetStream(path)))
                {
                    return sr.ReadToEnd();
                }
            }

            return File.ReadAllText(path);
        }

		public static void WriteLocalFile(string path, string text)
		{
			var directoryName = Path.GetDirectoryName(path);
			if (!DirectoryExists(directoryName))
			{
				CreateDirectory(directoryName);
			}
                // The parent directory has already been created above, so the helper writes into
                // an existing folder.
                fileHelper.WriteLocalFile(path, text);
		}

        public static ImageSource ReadLocalImage(string path)
        {
            if (IsAndroidAsset(path))
            {
                // The factory opens a new asset stream each time the image source loads, instead
                // of holding one stream open.
                return ImageSource.FromStream(() => GetStream(path));
            }

            return ImageSource.FromFile(path);
        }

		public static string GetImagePath(string filename)
		{

				// The name is returned unchanged; no folder is prepended.
				return filename;
		}

		#endregion

		#region Primitivies

		public static bool FileExists(string path)
		{
            if (IsAndroidAsset(path))
            {
                // Assets have no direct existence check, so the asset is opened and closed, and
                // any exception while opening counts as not found.
                try
                {
                    Stream s = GetStream(path);
                    if (s == null)
                        return false;

                    s.Dispose();
                    return true;
                }
                catch { return false; }
            }

            return File.Exists(path);
		}

		public static bool TryGetFileInUnzippedFolder(string basePath, string fileName, out string filePath)
		{
			try
			{
				// The base folder is checked first, then each immediate subfolder, skipping
				// "__MACOSX" and names starting with "."; the first match wins. For fileName
				// "index.html" and basePath "x", it tries "x/index.html" and then
				// "x/content/index.html".
				filePath = Path.Combine(basePath, fileName);
				if (FileExists(filePath))
					return true;

				foreach (string d in EnumerateDirectories(basePath, false).Where(f => Path.GetFileName(f) != "__MACOSX" && !Path.GetFileName(f).StartsWith(".")))
				{
					filePath = Path.Combine(d, fileName);
					if (FileExists(filePath))
						return true;
				}
				filePath = null;
				return false;
			}
			catch (Exception)
			{
				// Any exception, such as a missing basePath, is reported as not found with a null
				// path.
				filePath = null;
				return false;
			}
		}

		public static bool DirectoryExists(string path)
		{
			return (fileHelper.DirectoryExists(path));
		}

		public static void CreateDirectory(string path)
		{
			if (!fileHelper.DirectoryExists(path))
			{
				fileHelper.CreateDirectory(path);
			}
		}

		public static long GetSize(string path)
		{
			return fileHelper.GetSize(path);
		}

		public static void DeleteFile(string path)
		{
			fileHelper.DeleteFile(path);
		}

		public static bool DeleteDirectory(string path)
		{
			try
			{
				if (fileHelper.DirectoryExists(path))
				{
					fileHelper.DeleteDirectory(path);
				}
			}
			catch (Exception)
			{
				return false;
			}
			// The result reports whether the directory is gone afterwards, so a path that never
			// existed returns true, and a delete that threw returns false.
			return !fileHelper.DirectoryExists(path);
		}

		public static void MoveFile(string fromPath, string toPath)
		{
			fileHelper.MoveFile(fromPath, toPath);
		}

		public static void CopyFile(string fromPath, string toPath)
		{
			try
			{
				// An existing destination is never overwritten. All exceptions are swallowed, so
				// callers can only confirm success with FileExists(toPath).
				if (FileExists(toPath))
					return;

				if (IsAndroidAsset(fromPath))
				{
					using (Stream source = GetStream(fromPath))
					{
						// This branch does not create the destination folder, so that folder must
						// already exist.
						using (FileStream destination = File.OpenWrite(toPath))
						{
							source.CopyTo(destination);
						}
					}
					return;
				}

				Directory.CreateDirectory(Path.GetDirectoryName(toPath));
				File.Copy(fromPath, toPath);
			}
			catch (Exception) { }
		}

		public static void CopyBundleDirectory(string srcBundleFolder, string destFolder)
		{
			fileHelper.CopyBundleDirectory(srcBundleFolder, destFolder);
		}

		public static IEnumerable<string> EnumerateDirectories(string path, bool recursively)
		{
			return fileHelper.EnumerateDirectories(path, recursively);
		}

		public static IEnumerable<string> EnumerateFiles(string path, string searchPattern = null)
		{
			return fileHelper.EnumerateFiles(path, searchPattern);
		}

		public static ulong GetAvailableSystemDiskSpace()
		{
			return fileHelper.GetAvailableSystemDiskSpace();
		}

		public static string GetParent(string path)
		{
			return fileHelper.GetParent(path);
		}

		public static bool IsDirectory(string path)
		{
			return fileHelper.IsDirectory(path);
		}

		public static void CopyDirectory(string sourcePath, string destPath)
		{
			fileHelper.CopyDirectory(sourcePath, destPath);
		}

		public static void MoveDirectory(string sourcePath, string destPath)
		{
			fileHelper.MoveDirectory(sourcePath, destPath);
		}

		public static void ClearDirectory(string path, List<string> excludeDirectories = null)
		{
			if (excludeDirectories == null)
			{
				// With no exclusion list, the folder itself is deleted.
				DeleteDirectory(path);
				return;
			}

			// With a list, the folder itself is kept. Subfolders whose names are not listed are
			// deleted, and every top-level file is deleted regardless of the list. With
			// ["Themes"], "path/Themes" stays while "path/Catalogs" and "path/a.txt" are removed.
			foreach (string d in EnumerateDirectories(path, false).Where(f => !excludeDirectories.Contains(Path.GetFileName(f))))
			{
				DeleteDirectory(d);
			}

			foreach (string f in EnumerateFiles(path))
			{
				DeleteFile(f);
			}
		}

		#endregion

		public static async Task<bool> CacheRemoteFile(string url, string localPath)
		{
			try
			{
				using (HttpClient client = new HttpClient())
				{
					// The 10-second timeout and the no-cache header ask for a fresh copy. A
					// timeout, a non-success status or a write failure leaves any earlier file in
					// place.
					client.Timeout = TimeSpan.FromSeconds(10);
					client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
					var response = await client.GetAsync(url);
					if (response.IsSuccessStatusCode)
					{
						string text = await response.Content.ReadAsStringAsync();
						WriteLocalFile(localPath, text);
					}
				}
			}
			catch (Exception) { }
			// The result only tells whether a file exists at localPath, so a failed fetch with an
			// older cached copy still returns true.
			return FileExists(localPath);
		}

		/// <summary>
		/// Both are resolved once, through the XLabs resolver, when the type's static fields are
		/// initialized, so their platform implementations must be registered before then.
		/// </summary>
		private static ILocalFileHelper fileHelper = Resolver.Resolve<ILocalFileHelper>();
		private static IBaseUri folderPaths = Resolver.Resolve<IBaseUri>();
	}
}
