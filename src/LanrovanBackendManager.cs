/*
 * Reads a downloaded SQLite catalog and talks to remote web services for purchases, user accounts
 * and push notifications. Load runs the base load and downloads the catalog to a ".download" file.
 * On success that file replaces the cached copy; otherwise the existing cache is used. Load then
 * opens a SQLite connection and caches root category ids, the localization lists and the set of
 * issue codes. Read methods walk a category tree of rows with Parent, Type, Item and Position,
 * starting from those cached ids, and resolve text for the current localization priority. Built
 * items are memoized until the localization changes, and login state kept in memory is added to
 * purchase requests when present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xamarin.Forms;

namespace ValroVan
{

	/// <summary>
	/// Catalog manager backed by a SQLite catalog file and remote web services. It also implements
	/// the classic username/password login that the purchase calls draw their user id and session
	/// token from.
	/// </summary>
	public class LanrovanBackendManager : RemoteCatalogManager, IClassicLoginProvider
	{
		/// <summary>
		/// Last path segment of the catalog download URL.
		/// </summary>
		protected string lanrovanWSenvironment = "production";
		/// <summary>
		/// Sent as the "domain" or "domainId" parameter on every web service request.
		/// </summary>
		protected string lanrovanWSdomain = "valrovan";

		/// <summary>
		/// Built once in the constructor from the resources URI, the shelf id, the platform code
		/// and the environment.
		/// </summary>
		protected string catalogDownloadUrl;
		/// <summary>
		/// Downloads land here first, so the cached catalog is replaced only after a download
		/// succeeds.
		/// </summary>
		protected string catalogDownloadFilePath;
		/// <summary>
		/// The catalog file that Load actually opens with SQLite.
		/// </summary>
		protected string catalogCacheFilePath;
		protected string lanrovanResourcesWSUri;
		protected string lanrovanPurchasesWSUri;
		protected string lanrovanNotificationsWSUri;
		/// <summary>
		/// Set only on iOS and Android in the constructor; on any other platform it and the store
		/// code stay null.
		/// </summary>
		protected string lanrovanWSmobilePlatformCode;
		protected string lanrovanWSdeviceId;
		protected string lanrovanWSstore;
		protected string lanrovanWSappName;

		/// <summary>
		/// Opened by Load. Every query method reads it, so they rely on a successful Load having
		/// run first.
		/// </summary>
		protected SQLiteConnection db;

		/// <summary>
		/// Session state filled by Login and cleared by Logout. A non-empty token is what
		/// IsLoggedIn checks.
		/// </summary>
		private string lanrovanUsername { get; set; }
		private int lanrovanUserId { get; set; }
		/// <summary>
		/// Sent as the "session_token" header on purchase requests while logged in.
		/// </summary>
		private string lanrovanSessionToken { get; set; }

		/// <summary>
		/// Resource id placed right after the resources URI in the catalog download URL.
		/// </summary>
		private const string kCatalogResourceIdForDownload = "catalog";
		/// <summary>
		/// Non-null while a catalog download is in flight, so concurrent LoadCatalogFromNetwork
		/// calls await the same download instead of starting a second one.
		/// </summary>
		TaskCompletionSource<bool> downloadCatalogCompletionSource = null;

		/// <summary>
		/// Codes of every issue in the catalog, filled by Load. GetItemFromCatalog uses it to
		/// reject unknown ids without running a query.
		/// </summary>
		private ISet<string> CachedIds { get; set; } = new HashSet<string>();
		/// <summary>
		/// Items already built, keyed by id. Titles and other texts depend on the localization, so
		/// PurgeCaches empties it whenever the localization changes.
		/// </summary>
		private Dictionary<string, CatalogItem> CachedItems { get; set; } = new Dictionary<string, CatalogItem>();

		/// <summary>
		/// Ids of the top-level settings, pages and issues categories, resolved once in Load and
		/// used as the parents for later lookups.
		/// </summary>
		protected int appdataSettingsCatId;
		protected int appdataPagesCatId;
		protected int appdataIssuesCatId;

		/// <summary>
		/// Built lazily by GetItemMetadataKeys; null means it has not been built since the last
		/// purge.
		/// </summary>
		private List<CatalogItemMetadataKey> ItemMetadataKeys { get; set; }

		/// <summary>
		/// Only computes paths and URIs; no file or network access happens until Load.
		/// </summary>
		public LanrovanBackendManager(string catalogFileName)
		{
			// The cache and download paths differ only by the ".download" suffix on the download
			// file.
			catalogCacheFilePath = Path.Combine(FileManager.CatalogsFolder, catalogFileName);
			catalogDownloadFilePath = Path.Combine(FileManager.CatalogsFolder, catalogFileName + ".download");

			// platform
			Device.OnPlatform(iOS: () =>
			{
				lanrovanWSmobilePlatformCode = "ios";
				lanrovanWSstore = "itunes";
			}, Android: () =>
			{
				lanrovanWSmobilePlatformCode = "and";
				lanrovanWSstore = "play";
			});

			lanrovanWSdeviceId = DeviceManager.DeviceId;

			// The "shelf.id" config value is sent as "app_name" or "appId" to the web services.
			lanrovanWSappName = ShelfInstanceManager.GetConfigValue("shelf.id");

			// The three base URIs come from config, and all request URLs are built on them with
			// Path.Combine.
			lanrovanResourcesWSUri = ShelfInstanceManager.GetConfigValue("shelf.backend.lanrovan.ws.resources.uri");
			lanrovanPurchasesWSUri = ShelfInstanceManager.GetConfigValue("shelf.backend.lanrovan.ws.purchases.uri");
			lanrovanNotificationsWSUri = ShelfInstanceManager.GetConfigValue("shelf.backend.lanrovan.ws.notifications.uri");

			// catalog download URL
			catalogDownloadUrl = Path.Combine(lanrovanResourcesWSUri, kCatalogResourceIdForDownload, ShelfInstanceManager.GetShelfID(), lanrovanWSmobilePlatformCode, lanrovanWSenvironment);
		}

		/// <summary>
		/// Drops localization-dependent caches. CachedIds is kept because issue codes do not depend
		/// on the language.
		/// </summary>
		protected void PurgeCaches()
		{
			CachedItems = new Dictionary<string, CatalogItem>();
			ItemMetadataKeys = null;
		}

		#region Load

		public override bool IsRemote
		{
			get
			{
				return true;
			}
		}

		public override string CurrentLocalization
		{
			get
			{
				return base.CurrentLocalization;
			}
			// Any real localization change must rebuild items and metadata keys in the new
			// language.
			set
			{
				base.CurrentLocalization = value;
				PurgeCaches();
			}
		}

		/// <summary>
		/// Returns false if the base load fails, if there is no download and no cache, or if any
		/// required catalog category is missing. IsAvailable stays false in all of those cases.
		/// </summary>
		public override async Task<bool> Load()
		{
			IsAvailable = false;


			// FIRST, LOAD DEFAULT CATALOG IF APPLICABLE
			if (!await base.Load())
			{
				// Nothing below runs when the default catalog could not be loaded.
				return false;
			}

			IsLoadedFromNetwork = await LoadCatalogFromNetwork();

			// move temp file to cached file, erase cache if any and download is any good
			if (IsLoadedFromNetwork)
			{
				// Runs only after a successful download, so a failed or timed-out download leaves
				// the last good cache in place.
				if (FileManager.FileExists(catalogCacheFilePath))
				{
					FileManager.DeleteFile(catalogCacheFilePath);
				}
				FileManager.MoveFile(catalogDownloadFilePath, catalogCacheFilePath);
			}
			else
			{
				// check for existing cache
				if (!FileManager.FileExists(catalogCacheFilePath))
				{
					// Offline or failed download with no earlier cache leaves nothing to open;
					// LoadErrorMessage keeps whatever the download step set.
					return false;
				}
			}

			try
			{
				// FullMutex serializes access so the connection can be used from more than one
				// thread.
				db = new SQLiteConnection(catalogCacheFilePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);

				if (db == null)
				{
					throw new Exception("error connecting to database catalog");
				}

				// cache main categories IDs
				appdataSettingsCatId = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == null) && (t.Type == "appdata") && (t.Item == "settings") select t).ElementAt(0).Id;
				// ElementAt(0) throws when a root category is absent; the catch below then fails
				// the load. The settings, pages and issues roots are therefore required.
				appdataPagesCatId = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == null) && (t.Type == "appdata") && (t.Item == "pages") select t).ElementAt(0).Id;
				appdataIssuesCatId = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == null) && (t.Type == "metadata") && (t.Item == "issues") select t).ElementAt(0).Id;

				// load localizations
				LocalizationsList = new List<CatalogLocalization>();
				// Both lists are rebuilt from scratch on every Load, so a new catalog fully
				// replaces the previous localizations.
				DefaultLocalizationsPriority = new List<string>();

				// The priority and list categories under settings are required in the same way as
				// the roots.
				int localizationsPriorityCatId = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == appdataSettingsCatId) && (t.Type == "localizations") && (t.Item == "priority") select t).ElementAt(0).Id;
				int localizationsListCatId = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == appdataSettingsCatId) && (t.Type == "localizations") && (t.Item == "list") select t).ElementAt(0).Id;

				// The priority rows, ordered by their Item value, define the default language
				// order.
				foreach (var lanrovanLoc in from t in db.Table<LanrovanSQLiteCatalogLocalization>() where (t.CategoryId == localizationsPriorityCatId) orderby t.Item select t)
				{
					// Every priority language is added, but only languages that also have a row in
					// the list category become CatalogLocalization entries.
					DefaultLocalizationsPriority.Add(lanrovanLoc.Language);

					// The list row's Item becomes the localization's display value alongside its
					// language code.
					var loc = (from t in db.Table<LanrovanSQLiteCatalogLocalization>() where (t.CategoryId == localizationsListCatId) && (t.Language == lanrovanLoc.Language) select t).FirstOrDefault();
					if (loc != null)
					{
						LocalizationsList.Add(new CatalogLocalization(loc.Language, loc.Item));
					}
				}

				// set current localization manually to avoid purging cache bs
				CurrentLocalization = CurrentLocalization;

				// cache issues codes for faster access
				CachedIds = (from issue in db.Table<LanrovanSQLiteIssue>() select issue.Code).ToHashSet();

			}
			catch (Exception)
			{
				// Any failure while opening or querying the file reports one generic catalog
				// error.
				LoadErrorMessage = LocalizedStrings.ErrorLoadingCatalog;
				return false;
			}

			// Set only after localizations and issue codes are cached, so callers never see a
			// half-loaded catalog as available.
			IsAvailable = true;

			// Prices are refreshed only after a fresh download, and only when the native store
			// exists and reports it can take payments.
			if (IsLoadedFromNetwork && NativeStoreManager.Current != null && (await NativeStoreManager.Current.CanMakePayments()))
			{
				await CatalogManager.CacheLocalizedPrices();
			}

			return true;
		}

		/// <summary>
		/// Resolves to true when the file was fully downloaded to catalogDownloadFilePath, and to
		/// false on no connection, a download error or the cache fallback timeout.
		/// </summary>
		private async Task<bool> LoadCatalogFromNetwork()
		{
			// CATALOG DOWNLOAD FROM WS

			// return if no connection
			if (!DeviceManager.InternetAvailable)
			{
				// Offline is decided before any download starts, so the shared completion source
				// is never created in this case.
				LoadErrorMessage = LocalizedStrings.NoInternetConnection + "\n\n" + LocalizedStrings.NoInternetConnectionExplanation;
				return false;
			}

			// Stays null for a caller that joins a download already in flight; that caller only
			// awaits the shared task.
			TaskCompletionSource<bool> thisDownloadCatalogCompletionSource = null;

			// Only the first caller creates the downloader and the completion source.
			if (downloadCatalogCompletionSource == null)
			{
				thisDownloadCatalogCompletionSource = new TaskCompletionSource<bool>();
				this.downloadCatalogCompletionSource = thisDownloadCatalogCompletionSource;

				IFileDownloader catalogDownloader = DownloadManager.MakeFileDownloader();
				// The handlers complete this call's own source, captured locally. They stay bound
				// to it even after the shared field is reset.
				catalogDownloader.DownloadError += (s, error) =>
				{
					LoadErrorMessage = error;
					thisDownloadCatalogCompletionSource.TrySetResult(false);
				};
				// TrySetResult lets the first of completion, error or timeout win, and later
				// signals are ignored.
				catalogDownloader.DownloadCompleted += (s, e) =>
				{
					thisDownloadCatalogCompletionSource.TrySetResult(true);
				};
				// Started without awaiting; the result arrives only through the two events above.
				catalogDownloader.DownloadFileAsync(catalogDownloadUrl, catalogDownloadFilePath);

				// if cache exists, set a timer for fallback
				if (FileManager.FileExists(catalogCacheFilePath))
				{
					// The 15-second fallback is armed only when a cached catalog exists. Without a
					// cache, Load waits for the download however long it takes.
					Device.StartTimer(TimeSpan.FromSeconds(15), () =>
					{
						// The identity check keeps the timer from touching a newer download. If
						// this download already finished and the field was reset or replaced, the
						// timer does nothing.
						if (downloadCatalogCompletionSource != null && thisDownloadCatalogCompletionSource == downloadCatalogCompletionSource)
						{
							catalogDownloader.CancelAsync();
							thisDownloadCatalogCompletionSource.TrySetResult(false);
						}
						// Returning false makes the timer fire only once.
						return false;
					});
				}
			}

			// Every caller awaits the same task and gets the same result.
			bool loadedFromRemoteSource = await downloadCatalogCompletionSource.Task;
			// Reset so the next Load starts a fresh download.
			downloadCatalogCompletionSource = null;

			return loadedFromRemoteSource;
		}

		#endregion

		#region Metadata

		/// <summary>
		/// Returns links in Position order under the top-level "links" category. A missing links
		/// category yields an empty list, and any later failure returns the links collected so far.
		/// </summary>
		public override List<CatalogLink> GetLinks()
		{
			List<CatalogLink> links = new List<CatalogLink>();

			try
			{
				int appdataLinksCatId = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == null) && (t.Type == "appdata") && (t.Item == "links") select t).ElementAt(0).Id;

				foreach (var linkCat in from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == appdataLinksCatId) && (t.Type == "link") orderby t.Position select t)
				{
					CatalogLink link = new CatalogLink();

					// Only the "label" and "url" metadata children are read. Each is localized,
					// with an empty string when there is no localization.
					foreach (var metadataCat in from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == linkCat.Id) && (t.Type == "metadata") orderby t.Position select t)
					{
						switch (metadataCat.Item)
						{
							case "label":
								link.Label = GetCatValue(metadataCat, false);
								break;
							case "url":
								link.Url = GetCatValue(metadataCat, false);
								break;
						}
					}

					// Links without a URL are dropped, while a missing label is allowed.
					if (!String.IsNullOrEmpty(link.Url))
					{
						links.Add(link);
					}
				}
			}
			catch { }

			return links;
		}

		/// <summary>
		/// The root page id is the Item of the settings child of type "rootpage". The result is
		/// null when that child is missing or the page cannot be built.
		/// </summary>
		public override CatalogPage GetRootPage()
		{
			try
			{
				var rootPageId = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == appdataSettingsCatId) && (t.Type == "rootpage") select t).ElementAt(0).Item;

				return GetPage(rootPageId);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Builds a page from the page category whose Item equals pageId. Any query failure,
		/// including a missing page, returns null instead of throwing.
		/// </summary>
		public override CatalogPage GetPage(String pageId)
		{
			try
			{
				// ElementAt(0) throws when no page matches, so a missing page reaches the catch
				// and returns null.
				var pageCat = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == appdataPagesCatId) && (t.Type == "page") && (t.Item == pageId) select t).ElementAt(0);

				if (pageCat == null)
				{
					return null;
				}

				CatalogPage catalogPage = new CatalogPage(pageId);
				// With no localization, the title falls back to the category's Item, which equals
				// pageId.
				catalogPage.Title = GetCatValue(pageCat);

				// Children are handled in Position order, which sets the order of sections; child
				// types not listed below are ignored.
				foreach (var sectionCat in from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == pageCat.Id) orderby t.Position select t)
				{
					switch (sectionCat.Type)
					{
						case "metadata":
							switch (sectionCat.Item)
							{
								case "abstract":
									catalogPage.Abstract = GetCatValue(sectionCat, false);
									break;
								case "footer":
									catalogPage.Footer = GetCatValue(sectionCat, false);
									break;
								case "footerHTML":
									catalogPage.FooterHtml = GetCatValue(sectionCat, false);
									break;
							}
							break;
						case "theme":
							catalogPage.Theme = sectionCat.Item;
							break;
						case "coverimage":
							// Cover and head-cover values are relative paths joined onto the
							// extras URI, while the title-bar image is used as given.
							catalogPage.CoverImage = Path.Combine(ShelfInstanceManager.GetConfigValue("shelf.backend.lanrovan.extras.uri"), GetCatValue(sectionCat, true));
							break;
						case "headcoverimage":
							catalogPage.HeadCoverImage = Path.Combine(ShelfInstanceManager.GetConfigValue("shelf.backend.lanrovan.extras.uri"), GetCatValue(sectionCat, true));
							break;
						case "titlebarimage":
							catalogPage.TitleBarImage = GetCatValue(sectionCat, true);
							break;
						case "section":
							// A section of unknown kind comes back null and is simply left out of
							// the page.
							var catalogPageSection = GetPageSection(sectionCat);
							if (catalogPageSection != null)
							{
								catalogPage.Sections.Add(catalogPageSection);
							}
							break;
					}
				}

				return catalogPage;

			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Picks the section kind from its "kind" child, defaulting to "issueList", and collects
		/// that kind's references. A second pass then reads title, abstract and CSS classes. It
		/// returns null for an unknown kind.
		/// </summary>
		private CatalogPageSection GetPageSection(LanrovanSQLiteCategory sectionCat)
		{

			LanrovanSQLiteCategory typeCat = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == sectionCat.Id) && (t.Type == "kind") select t).FirstOrDefault();

			var kind = "issueList";
			if (typeCat != null)
			{
				kind = typeCat.Item;
			}

			CatalogPageSection catalogPageSection = null;

			switch (kind)
			{
				// Page references keep their Position order, because pages render their sub-pages
				// in that order.
				case "pageList":
					CatalogPageSectionPagesContainer pagesContainerCatalogPageSection = new CatalogPageSectionPagesContainer(sectionCat.Item);
					foreach (var linkCat in from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == sectionCat.Id) && (t.Type == "pageref") orderby t.Position select t)
					{
						pagesContainerCatalogPageSection.pagerefs.Add(linkCat.Item);
					}
					catalogPageSection = pagesContainerCatalogPageSection;
					break;
				case "issueList":
					CatalogPageSectionItemsContainer itemsContainerCatalogPageSection = new CatalogPageSectionItemsContainer(sectionCat.Item);
					foreach (var linkCat in from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == sectionCat.Id) && (t.Type == "issueref") orderby t.Position select t)
					{
						itemsContainerCatalogPageSection.itemrefs.Add(linkCat.Item);
					}
					catalogPageSection = itemsContainerCatalogPageSection;
					break;
				// Cloud sections carry no references of their own.
				case "cloudItems":
					catalogPageSection = new CatalogPageSectionCloudItemsContainer(sectionCat.Item);
					break;
				case "htmlCode":
					CatalogPageSectionHtmlCodeContainer htmlCodeContainerCatalogPageSection = new CatalogPageSectionHtmlCodeContainer(sectionCat.Item);
					// First throws when there is no "html" child. The exception reaches GetPage's
					// catch, and the whole page comes back null.
					LanrovanSQLiteCategory htmlCat = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == sectionCat.Id) && (t.Type == "html") select t).First();
					htmlCodeContainerCatalogPageSection.code = GetCatValue(htmlCat, true);
					catalogPageSection = htmlCodeContainerCatalogPageSection;
					break;
				default:
					return null;
			}

			// The pass is unordered and covers every child, so when several titles exist the last
			// one read wins.
			foreach (var catalogPageSectionMetadataCat in from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == sectionCat.Id) select t)
			{
				switch (catalogPageSectionMetadataCat.Type)
				{
					case "metadata":
						switch (catalogPageSectionMetadataCat.Item)
						{
							case "title":
								catalogPageSection.Title = GetCatValue(catalogPageSectionMetadataCat, false);
								break;
							case "abstract":
								catalogPageSection.Abstract = GetCatValue(catalogPageSectionMetadataCat, false);
								break;
						}
						break;
					case "cssClasses":
						catalogPageSection._CssClasses = GetCatValue(catalogPageSectionMetadataCat, true);
						break;
				}
			}

			return catalogPageSection;
		}


		/// <summary>
		/// With onlyOnesVisibleInPages, only items referenced from some page are returned;
		/// otherwise every issue in the catalog is returned.
		/// </summary>
		public override List<CatalogItem> GetAllItemsFromCatalog(bool onlyOnesVisibleInPages = false)
		{
			List<CatalogItem> items = new List<CatalogItem>();

			if (onlyOnesVisibleInPages)
			{
				ISet<string> itemIds = new HashSet<string>();

				// fetch all pages
				IList<CatalogPage> allPages = (from p in db.Table<LanrovanSQLiteCategory>() where (p.Parent == appdataPagesCatId) && (p.Type == "page") select p).ToList().Select(p => GetPage(p.Item)).ToList();

				foreach (CatalogPage p in allPages)
				{
					if (p != null)
					{
						itemIds.UnionWith(p.GetAllItemRefs());
					}
				}

				// The set removes ids referenced by several pages. Ids that GetItemFromCatalog
				// cannot resolve stay in this list as null entries.
				items = itemIds.Select(itemId => GetItemFromCatalog(itemId)).ToList();

			}
			else
			{
				try
				{
					// Unresolvable issues are filtered out here, and a failing query leaves the
					// list empty.
					items = (from issue in db.Table<LanrovanSQLiteIssue>() select issue).Select(issue => GetItemFromCatalog(issue.Code)).Where(item => item != null).ToList();
				}
				catch
				{

				}
			}


			return items;
		}


		/// <summary>
		/// Returns the cached item, or builds one from the issue row, its properties and the
		/// localized issue metadata. It returns null for unknown ids or on any failure, and only
		/// successful builds are cached.
		/// </summary>
		protected override CatalogItem GetItemFromCatalog(String itemId)
		{

			// try to fetch from cache
			if (CachedItems.TryGetValue(itemId, out CatalogItem result))
			{
				return result;
			}

			// fail fast and check that itemId is valid
			if (!CachedIds.Contains(itemId))
			{
				// Ids not among the issue codes cached by Load return null without touching the
				// database.
				return null;
			}

			try
			{
				List<LanrovanSQLiteIssue> issues = (from t in db.Table<LanrovanSQLiteIssue>() where (t.Code == itemId) select t).ToList();

				if (issues == null)
				{
					return null;
				}

				var issue = issues.FirstOrDefault();

				if (issue == null)
				{
					return null;
				}

				CatalogItem item = new CatalogItem(itemId);

				// sku
				item.Sku = issue.Sku;

				// default localization
				item.DefaultLocalization = issue.Language;

				item.Title = GetIssueMetadata(issue, "Title");

				item.Description = GetIssueMetadata(issue, "Description");

				// Free is stored as text, so only the exact string "true" marks the item free.
				item.Free = (issue.Free.Equals("true"));
				// GetIssueMetadata falls back to an empty string when nothing is set, so a missing
				// "locked" value leaves the item unlocked.
				item.Locked = GetIssueMetadata(issue, "locked").Equals("true");

				// Only a non-empty relative path is joined onto the extras URI; otherwise
				// CoverImage keeps its default.
				String coverImgUri = GetIssueMetadata(issue, "coverimage");
				if (coverImgUri.Length > 0)
				{
					item.CoverImage = Path.Combine(ShelfInstanceManager.GetConfigValue("shelf.backend.lanrovan.extras.uri"), coverImgUri);
				}

				// PayloadFormat keeps the item's default unless the catalog sets one.
				String payloadFormat = GetIssueMetadata(issue, "payloadformat");
				if (!string.IsNullOrEmpty(payloadFormat))
				{
					item.PayloadFormat = payloadFormat;
				}

				// infos
				item.Publisher = GetIssueMetadata(issue, "publisher");
				item.Author = GetIssueMetadata(issue, "author");
				item.Copyright = GetIssueMetadata(issue, "copyright");

				// custom JSON
				item.CustomJsonMetadata = GetIssueMetadata(issue, "json");

				// proof & original for authors editions
				item.ProofId = GetIssueMetadata(issue, "proof");
				item.OriginalId = GetIssueMetadata(issue, "original");

				String pagesCount = GetIssueMetadata(issue, "pagescount");
				String releaseDate = GetIssueMetadata(issue, "ReleaseDate");
				String lastUpdate = GetIssueMetadata(issue, "LastUpdate");
				String fileSize = GetIssueMetadata(issue, "filesizemb");
				String version = GetIssueMetadata(issue, "version");

				// A malformed number leaves the property at its default, for example "12a" for
				// pagescount. A value too large for int throws OverflowException, which only the
				// outer catch handles, so the whole item then comes back null.
				try
				{
					if (!string.IsNullOrEmpty(pagesCount)) item.PagesCount = int.Parse(pagesCount);
				}
				catch (FormatException) { }

				try
				{
					if (!string.IsNullOrEmpty(releaseDate))
					{
						// DateTime.Parse uses the current culture, so the accepted date format
						// follows the device settings.
						item.ReleaseDate = DateTime.Parse(releaseDate);
					}
				}
				catch (FormatException) { }


				try
				{
					if (!string.IsNullOrEmpty(lastUpdate))
					{
						item.LastUpdate = DateTime.Parse(lastUpdate);
					}
				}
				catch (FormatException) { }

				try
				{
					// Parsed with invariant culture and thousands separators, so "1,234.5" gives
					// 1234.5 on any device.
					if (!string.IsNullOrEmpty(fileSize)) item.FileSizeMB = double.Parse(fileSize, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
				}
				catch (FormatException) { }

				// default version number for compatibility, since not all stores have a version number
				item.RemoteVersionNumber = 1;
				// A version like "3" overrides the default of 1, while a malformed value keeps 1.
				try
				{
					if (!String.IsNullOrEmpty(version)) item.RemoteVersionNumber = int.Parse(version);
				}
				catch (FormatException) { }

				// custom metadata
				item.CustomMetadata = new List<CatalogItemMetadataValue>();

				// For each metadata key, the issue's property with that name is matched against
				// the key's known values.
				foreach (CatalogItemMetadataKey key in GetItemMetadataKeys())
				{
					LanrovanSQLiteIssueProperties issueProp = (from t in db.Table<LanrovanSQLiteIssueProperties>() where (t.IssueId == issue.Id) && (t.Name == key.Name) select t).FirstOrDefault();
					if (issueProp != null)
					{
						// Only a value found in the key's Values list is attached, so the item
						// gets that definition with its localized text. GetItemMetadataKeys lists
						// catalog-defined values before raw property values, so First prefers the
						// localized definition.
						var metaValues = key.Values.Where(v => v.Value.Equals(issueProp.Value));

						if (metaValues.Count() > 0)
						{
							item.CustomMetadata.Add(metaValues.First());
						}
					}
				}
				// avoid loading multiple times
				CachedItems[itemId] = item;
				return item;
			}
			catch (Exception)
			{
				// Failures are not cached, so the next call retries the build.
				return null;
			}
		}

		/// <summary>
		/// Returns the code of the first issue with this SKU, or null when none has it.
		/// </summary>
		public override string GetItemIdForSku(string sku)
		{
			LanrovanSQLiteIssue issue = (from t in db.Table<LanrovanSQLiteIssue>() where (t.Sku == sku) select t).FirstOrDefault();

			if (issue != null)
			{
				return issue.Code;
			}

			return null;
		}

		/// <summary>
		/// Returns one SKU per issue in table order, or an empty list if the query fails.
		/// </summary>
		public override List<string> GetItemsSkus()
		{
			List<string> itemsSkus = new List<string>();

			try
			{
				foreach (LanrovanSQLiteIssue issue in (from t in db.Table<LanrovanSQLiteIssue>() select t).AsEnumerable())
				{
					itemsSkus.Add(issue.Sku);
				}
			}
			catch (Exception)
			{
			}

			return itemsSkus;
		}

		#endregion

		#region Purchases

		// lanrovan-specific, persist this like java shared preferences
		private string GetItemAuthId(string sku)
		{
			// The auth id is stored per SKU as a catalog item preference. SetItemPurchaseReceipt
			// writes it, GetItemPayloadDownloadUrl reads it, and ClearRestorableItems removes it.
			return CatalogManager.GetCatalogItemPreference(sku, "lanrovan.auth_id");
		}

		// lanrovan-specific, persist this like java shared preferences
		private void SetItemAuthId(string sku, string authId)
		{
			CatalogManager.SetCatalogItemPreference(sku, "lanrovan.auth_id", authId);
			return;
		}

		/// <summary>
		/// Sends the store receipt for a paid item to the purchases service and stores the returned
		/// auth id for the item's SKU. It throws on an HTTP error, an empty reply or a reply
		/// without a first key.
		/// </summary>
		public override async Task SetItemPurchaseReceipt(CatalogItem item, string receipt, string customStore = null)
		{
			// Free items need no receipt, so nothing is sent and no auth id is stored.
			if (item.Free)
			{
				return;
			}

			string sendReceiptsUrl;

			// Device, store, app and domain identify the caller in the query string, and user_id
			// is added only while logged in.
			List<KeyValuePair<string, string>> GetParams = new List<KeyValuePair<string, string>>() {
				new KeyValuePair<string,string>("platform",lanrovanWSmobilePlatformCode),
				new KeyValuePair<string,string>("device_id",lanrovanWSdeviceId),
				new KeyValuePair<string,string>("store",lanrovanWSstore),
				new KeyValuePair<string,string>("app_name",lanrovanWSappName),
				new KeyValuePair<string,string>("domain", lanrovanWSdomain)
			};

			if (IsLoggedIn())
			{
				GetParams.Add(new KeyValuePair<string, string>("user_id", lanrovanUserId.ToString()));
			}

			using (var getParamsContent = new FormUrlEncodedContent(GetParams.ToArray()))
			{
				// FormUrlEncodedContent encodes the pairs, for example
				// "platform=and&device_id=...", and that string becomes the query of the
				// sendReceipts URL.
				sendReceiptsUrl = Path.Combine(lanrovanPurchasesWSUri, "sendReceipts") + "?" + getParamsContent.ReadAsStringAsync().Result;
			}

			using (HttpClient client = new HttpClient())
			{
				string postContent = null;
				// Play receipts get their first-level keys lowercased, for example "OrderId"
				// becomes "orderid". Nested values are left as they are.
				if (lanrovanWSstore.Equals("play"))
				{
					// lower all first level values for lanrovan compatibility
					try
					{
						// If the receipt is not a JSON object, or two keys differ only in case so
						// Add throws, the catch keeps the receipt unchanged.
						Dictionary<string, object> receiptDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(receipt);
						Dictionary<string, object> lowercaseReceiptDict = new Dictionary<string, object>();
						foreach (string key in receiptDict.Keys)
						{
							lowercaseReceiptDict.Add(key.ToLowerInvariant(), receiptDict[key]);
						}
						receipt = JsonConvert.SerializeObject(lowercaseReceiptDict);
					}
					catch (Exception) { }

					string encodedSignature = "BASE64_SIGNATURE_PLACEHOLDER";
					string signature = StringUtils.Base64Decode(encodedSignature);

					// The body is a one-element JSON array holding the base64-encoded receipt, the
					// signature and type "1".
					postContent = "[{\"receipt\" : \"" + StringUtils.Base64Encode(receipt) + "\", \"signature\" : \"" + signature + "\", \"type\" : \"1\"}]";
				}
				else
				{
					// Other stores send the same array without a signature.
					postContent = "[{\"receipt\" : \"" + StringUtils.Base64Encode(receipt) + "\", \"type\" : \"1\"}]";
				}

				StringContent httpContent = new StringContent(postContent);
				httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
				// The session token goes on the content headers, so it travels only with this
				// POST.
				if (IsLoggedIn())
				{
					httpContent.Headers.Add("session_token", lanrovanSessionToken);
				}

				var response = await client.PostAsync(sendReceiptsUrl, httpContent);
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
				}

				var responseBody = await response.Content.ReadAsStringAsync();
				// A successful status with an empty body still counts as a failure, because the
				// auth id comes from the body.
				if (responseBody.Length == 0)
				{
					throw new Exception("Error storing receipts");
				}

				// parse auth
				var responseJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseBody);
				try
				{
					// The first key of the reply's JSON object is taken as the auth id. An empty
					// object makes ElementAt throw, which becomes the authorization error.
					SetItemAuthId(item.Sku, responseJson.ElementAt(0).Key);
				}
				catch (Exception)
				{
					throw new Exception("Error processing authorization");
				}
			}
		}

		/// <summary>
		/// Asks the purchases service for access codes for the item and returns the book URL with
		/// the reply attached as its query. An empty reply gives an empty string, and an HTTP error
		/// throws.
		/// </summary>
		public override async Task<string> GetItemPayloadDownloadUrl(CatalogItem item)
		{
			string getCDNCodesUrl;

			List<KeyValuePair<string, string>> GetParams = new List<KeyValuePair<string, string>>() {
				new KeyValuePair<string,string>("platform",lanrovanWSmobilePlatformCode),
				new KeyValuePair<string,string>("device_id",lanrovanWSdeviceId),
				new KeyValuePair<string,string>("store",lanrovanWSstore),
				new KeyValuePair<string,string>("app_name",lanrovanWSappName),
				new KeyValuePair<string,string>("sku",item.Sku),
				new KeyValuePair<string,string>("domain", lanrovanWSdomain)
			};

			// The stored auth id from an earlier receipt is sent when there is one, and user_id is
			// added when logged in.
			if (!String.IsNullOrEmpty(GetItemAuthId(item.Sku)))
			{
				GetParams.Add(new KeyValuePair<String, string>("auth_id", GetItemAuthId(item.Sku)));
			}

			if (IsLoggedIn())
			{
				GetParams.Add(new KeyValuePair<string, string>("user_id", lanrovanUserId.ToString()));
			}

			using (var getParamsContent = new FormUrlEncodedContent(GetParams.ToArray()))
			{
				getCDNCodesUrl = Path.Combine(lanrovanPurchasesWSUri, "getCDNCodes", "issue", item.Id) + "?" + getParamsContent.ReadAsStringAsync().Result;
			}

			using (HttpClient client = new HttpClient())
			{
				if (IsLoggedIn())
				{
					client.DefaultRequestHeaders.Add("session_token", lanrovanSessionToken);
				}

				var response = await client.GetAsync(getCDNCodesUrl);
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
				}

				var responseBody = await response.Content.ReadAsStringAsync();
				if (responseBody.Length == 0)
				{
					return "";
				}

				// The reply body is used verbatim as the query string; for item "abc" and reply
				// "x=1" the result ends in "issue/abc/book?x=1".
				return Path.Combine(lanrovanResourcesWSUri, "issue", item.Id, "book") + "?" + responseBody;
			}
		}

		/// <summary>
		/// Returns one ProductAuth per SKU listed in the user's authorizations. This needs a
		/// logged-in user, because user_id and the session token identify the account.
		/// </summary>
		public override async Task<List<ProductAuth>> GetAuthorizations()
		{
			// ws stuff
			List<String> restorableSkus = new List<string>();

			// No session means no account to ask about, so the service is not called.
			if (!IsLoggedIn())
			{
				return new List<ProductAuth>();
			}

			string getAuthsUrl;

			// get parameters
			using (var getParamsContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
				new KeyValuePair<string,string>("platform",lanrovanWSmobilePlatformCode),
				new KeyValuePair<string,string>("device_id",lanrovanWSdeviceId),
				new KeyValuePair<string,string>("store",lanrovanWSstore),
				new KeyValuePair<string,string>("app_name",lanrovanWSappName),
				new KeyValuePair<string,string>("domain",lanrovanWSdomain),
				new KeyValuePair<string,string>("user_id",lanrovanUserId.ToString())
			}))
			{
				getAuthsUrl = Path.Combine(lanrovanPurchasesWSUri, "getAuthorizations") + "?" + getParamsContent.ReadAsStringAsync().Result;
			}

			try
			{
				using (HttpClient client = new HttpClient())
				{
					if (IsLoggedIn())
					{
						client.DefaultRequestHeaders.Add("session_token", lanrovanSessionToken);
					}

					var response = await client.GetAsync(getAuthsUrl);
					if (!response.IsSuccessStatusCode)
					{
						throw new Exception(string.Format("getAuthorizations HTTP Error {0}", response.StatusCode));
					}

					// The reply is a JSON object whose values each carry a "skus" array. SKUs are
					// collected in reply order, and a SKU listed under several authorizations
					// appears more than once.
					JObject respBody = JObject.Parse(await response.Content.ReadAsStringAsync());
					foreach (var auth in respBody)
					{
						JToken authMetadata = auth.Value;
						JArray jskus = (JArray)authMetadata["skus"];
						// All with a lambda that always returns true just walks every SKU.
						jskus.Select(sku => (String)sku).All(sku =>
						{
							restorableSkus.Add(sku);
							return true;
						});
					}
				}
			}
			catch (Exception)
			{
			}

			// A failure part-way keeps the SKUs gathered before it, because the catch swallows the
			// error.
			return restorableSkus.Select(sku => new ProductAuth(sku)).ToList();
		}

		#endregion

		#region Phasing out


		/// <summary>
		/// Registers a new user. It returns true on success and false on HTTP 400, and throws on
		/// any other status; it does not log the new user in.
		/// </summary>
		public async Task<bool> Signup(string userName, string password, bool privacy3rdConsent, Dictionary<string, string> metadata = null)
		{
			string webServiceUrl;

			using (var postParamsContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
				new KeyValuePair<string,string>("platform",lanrovanWSmobilePlatformCode),
				new KeyValuePair<string,string>("device_id",lanrovanWSdeviceId),
				new KeyValuePair<string,string>("app_name",lanrovanWSappName),
				new KeyValuePair<string,string>("domain",lanrovanWSdomain)
			}))
			{

				webServiceUrl = Path.Combine(lanrovanPurchasesWSUri, "user", "register") + "?" + postParamsContent.ReadAsStringAsync().Result;
			}

			using (HttpClient client = new HttpClient())
			{
				// Credentials and consents go in the form body, not the query. "privacy" is always
				// sent as "true".
				FormUrlEncodedContent httpContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
					new KeyValuePair<string, string>("username", userName),
					new KeyValuePair<string, string>("password", password),
					new KeyValuePair<string, string>("privacy", "true"),   // mandatory in PT
					new KeyValuePair<string, string>("privacy3rd", privacy3rdConsent ? "true": "false" ),
				});

				var response = await client.PostAsync(webServiceUrl, httpContent);
				if (response.IsSuccessStatusCode)
				{
					return true;
				}
				else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
				{
					return false;
				}
				else
				{
					throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
				}
			}
		}

		/// <summary>
		/// Logs in and stores the username, user id and session token. An existing token
		/// short-circuits to success unless forceNewSession is set.
		/// </summary>
		public async Task<LoginResult> Login(string userName, string password, bool forceNewSession = false)
		{
			if (!forceNewSession && !string.IsNullOrEmpty(lanrovanSessionToken))
			{
				return new LoginResult(LoginResultState.Successful);
			}

			string webServiceUrl;

			using (var postParamsContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
				new KeyValuePair<string,string>("platform",lanrovanWSmobilePlatformCode),
				new KeyValuePair<string,string>("device_id",lanrovanWSdeviceId),
				new KeyValuePair<string,string>("store",lanrovanWSstore),
				new KeyValuePair<string,string>("app_name",lanrovanWSappName),
				new KeyValuePair<string,string>("domain", lanrovanWSdomain)
			}))
			{
				webServiceUrl = Path.Combine(lanrovanPurchasesWSUri, "user", "login") + "?" + postParamsContent.ReadAsStringAsync().Result;
			}

			bool loginOK = false;

			try
			{
				using (HttpClient client = new HttpClient())
				{

					FormUrlEncodedContent httpContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
						new KeyValuePair<string, string>("username", userName),
						new KeyValuePair<string, string>("password", password)
					});

					var response = await client.PostAsync(webServiceUrl, httpContent);
					// A 403 returns at once without calling Logout, so any earlier session values
					// stay as they were.
					if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
					{
						return new LoginResult(LoginResultState.FailedWrongCredentials);
					}
					else if (!response.IsSuccessStatusCode)
					{
						throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
					}

					var responseBody = await response.Content.ReadAsStringAsync();
					var responseJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);
					// Success needs status "0" plus username and sessionToken. A missing or
					// non-numeric userId throws, and the catch turns that into a failed login.
					if (responseJson.ContainsKey("status") && responseJson["status"].Equals("0"))
					{
						if (responseJson.ContainsKey("username") && responseJson.ContainsKey("sessionToken"))
						{
							this.lanrovanUsername = responseJson["username"];
							this.lanrovanUserId = Convert.ToInt32(responseJson["userId"]);
							this.lanrovanSessionToken = responseJson["sessionToken"];
							loginOK = true;
						}
					}
				}
			}
			catch (Exception)
			{
				loginOK = false;
			}

			// Any other failure clears the session, so IsLoggedIn turns false.
			if (!loginOK)
			{
				Logout();
				return new LoginResult(LoginResultState.Failed);
			}

			return new LoginResult(LoginResultState.Successful);
		}

		/// <summary>
		/// Clearing the token alone is what IsLoggedIn checks; the id and name are reset too so no
		/// stale user id is sent.
		/// </summary>
		public void Logout()
		{
			lanrovanUsername = null;
			lanrovanUserId = 0;
			lanrovanSessionToken = null;
		}


		/// <summary>
		/// Changes the password with the old and new values in the form body. Any non-success
		/// status or exception yields false, and no session token is sent.
		/// </summary>
		public async Task<bool> EditPassword(string userName, string oldPassword, string newPassword)
		{
			string webServiceUrl;

			using (var postParamsContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
				new KeyValuePair<string,string>("platform",lanrovanWSmobilePlatformCode),
				new KeyValuePair<string,string>("device_id",lanrovanWSdeviceId),
				new KeyValuePair<string,string>("app_name",lanrovanWSappName),
				new KeyValuePair<string,string>("domain",lanrovanWSdomain)
			}))
			{

				webServiceUrl = Path.Combine(lanrovanPurchasesWSUri, "user", "edit", "password") + "?" + postParamsContent.ReadAsStringAsync().Result;
			}

			try
			{
				using (HttpClient client = new HttpClient())
				{

					FormUrlEncodedContent httpContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
						new KeyValuePair<string, string>("username", userName),
						new KeyValuePair<string, string>("old_password", oldPassword),
						new KeyValuePair<string, string>("new_password", newPassword)
					});

					var response = await client.PostAsync(webServiceUrl, httpContent);
					if (response.IsSuccessStatusCode)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool IsLoggedIn()
		{
			return !string.IsNullOrEmpty(lanrovanSessionToken);
		}


		/// <summary>
		/// Makes no HTTP call. It opens the password-recovery page in a modal web browser, with
		/// app, domain and the current localization as "l".
		/// </summary>
		public Task StartForgotPasswordProcedure(string email = null)
		{
			string webServiceUrl;

			using (var postParamsContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
				new KeyValuePair<string,string>("app_name",lanrovanWSappName),
				new KeyValuePair<string,string>("domain",lanrovanWSdomain),
				new KeyValuePair<string,string>("l",CurrentLocalization)
			}))
			{

				webServiceUrl = Path.Combine(lanrovanPurchasesWSUri, "user", "recoverPassword") + "?" + postParamsContent.ReadAsStringAsync().Result;
			}

			// open in webview
			return UIManager.Current.PushModalWebBrowser(webServiceUrl);
		}

		#endregion

		#region Apple Fallback

		public override void ClearRestorableItems()
		{
			base.ClearRestorableItems();

			// Besides the base items, removes the stored auth id of every catalog item.
			CatalogManager.RemoveCatalogItemsPreferencesKeys("lanrovan.auth_id");
		}

		#endregion

		#region Push Notifs


		/// <summary>
		/// Returns false when offline or on a platform other than iOS or Android; otherwise it
		/// returns the platform call's result.
		/// </summary>
		public override async Task<bool> SetPushNotificationsEnabled(bool value, string deviceToken)
		{
			if (!DeviceManager.InternetAvailable)
			{
				return false;
			}

			if (Device.OS == TargetPlatform.iOS)
			{
				return await SetPushNotificationsEnabledIOS(value, deviceToken);
			}
			else if (Device.OS == TargetPlatform.Android)
			{
				return await SetPushNotificationsEnabledAndroid(value, deviceToken);
			}

			return false;
		}

		/// <summary>
		/// One register endpoint handles both cases, and "pushalert" carries 1 to enable or 0 to
		/// disable.
		/// </summary>
		private async Task<bool> SetPushNotificationsEnabledIOS(bool value, string deviceToken)
		{
			String webServiceUrl = Path.Combine(lanrovanNotificationsWSUri, "apns", "register");

			try
			{
				using (HttpClient client = new HttpClient())
				{

					FormUrlEncodedContent httpContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
						new KeyValuePair<string, string>("appId", lanrovanWSappName),
						new KeyValuePair<string, string>("target", deviceToken),
						new KeyValuePair<string, string>("domainId", lanrovanWSdomain),
						new KeyValuePair<string, string>("deviceId", lanrovanWSdeviceId),
						new KeyValuePair<string, string>("pushalert", value ? "1" : "0"),
					});

					var response = await client.PostAsync(webServiceUrl, httpContent);
					if (!response.IsSuccessStatusCode)
					{
						throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
					}

					var responseBody = await response.Content.ReadAsStringAsync();
					var responseJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);
					// Only a JSON reply with status "success" counts; any error or other reply
					// gives false.
					if (responseJson.ContainsKey("status") && responseJson["status"].Equals("success"))
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		private async Task<bool> SetPushNotificationsEnabledAndroid(bool value, string deviceToken)
		{
			// Android uses separate register and unregister endpoints, and unregistering needs
			// only the token as "regId" and the domain.
			String webServiceUrl = value ? Path.Combine(lanrovanNotificationsWSUri, "gcm", "register") : Path.Combine(lanrovanNotificationsWSUri, "gcm", "unregister");

			try
			{
				using (HttpClient client = new HttpClient())
				{

					FormUrlEncodedContent httpContent = value ? new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
						new KeyValuePair<string, string>("appId", lanrovanWSappName),
						new KeyValuePair<string, string>("target", deviceToken),
						new KeyValuePair<string, string>("domainId", lanrovanWSdomain),
						new KeyValuePair<string, string>("deviceId", lanrovanWSdeviceId)
					}) : new FormUrlEncodedContent(new KeyValuePair<string, string>[] {
						new KeyValuePair<string, string>("regId", deviceToken),
						new KeyValuePair<string, string>("domainId", lanrovanWSdomain),
					});

					var response = await client.PostAsync(webServiceUrl, httpContent);
					if (!response.IsSuccessStatusCode)
					{
						throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
					}

					var responseBody = await response.Content.ReadAsStringAsync();
					var responseJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);
					if (responseJson.ContainsKey("status") && responseJson["status"].Equals("success"))
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion

		#region Convenience methods

		/// <summary>
		/// Returns the category's localized text for the first language in LocalizationsPriority
		/// that has a row. For example, priority ["it","en"] with only an "en" row returns the "en"
		/// text. With no match it returns the category's Item or an empty string, as the flag
		/// chooses.
		/// </summary>
		private string GetCatValue(LanrovanSQLiteCategory cat, bool returnCatItemAsFallbackValue = true)
		{
			var catLocs = (from t in db.Table<LanrovanSQLiteCatalogLocalization>() where (t.CategoryId == cat.Id) select t);

			if (catLocs.Count() > 0)
			{
				foreach (string localizationCode in LocalizationsPriority) // priority
				{
					var matchingLocs = from t in catLocs where t.Language == localizationCode select t;
					if (matchingLocs.Count() > 0)
					{
						return matchingLocs.ElementAt(0).Item;
					}
				}
			}

			// The fallback also applies when rows exist but none is in the priority list.
			if (returnCatItemAsFallbackValue)
			{
				return cat.Item;
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Returns an issue value by key. It starts from a default taken from the issue row or its
		/// properties, then prefers a localized value from the issue's metadata category in the
		/// catalog tree. Any missing step returns the default.
		/// </summary>
		private string GetIssueMetadata(LanrovanSQLiteIssue issue, string key)
		{
			// try first locating it in the issue based on the catalog
			String defaultLocalization = issue.Language;

			String defaultValue = "";
			// Title and Description read their default from issue columns and are renamed to
			// "label" and "abstract" for the catalog search. ReleaseDate and LastUpdate read
			// columns and keep their key, and any other key reads the properties table.
			switch (key)
			{
				case "Title":
					defaultValue = issue.Label;
					key = "label";
					break;
				case "Description":
					defaultValue = issue.Teaser;
					key = "abstract";
					break;
				case "ReleaseDate":
					defaultValue = issue.ReleaseDate;
					break;
				case "LastUpdate":
					defaultValue = issue.LatestExport;
					break;
				default:
					// try getting from issue properties table
					LanrovanSQLiteIssueProperties issueProp = (from t in db.Table<LanrovanSQLiteIssueProperties>() where (t.IssueId == issue.Id) && (t.Name == key) select t).FirstOrDefault();
					if (issueProp != null)
					{
						defaultValue = issueProp.Value;
					}
					break;
			}

			// The issue's metadata lives under an "issueref" child of the issues root whose Item
			// is the issue code.
			LanrovanSQLiteCategory issueCat = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == appdataIssuesCatId) && (t.Type == "issueref") && (t.Item == issue.Code) select t).FirstOrDefault();

			if (issueCat == null)
			{
				return defaultValue;
			}

			LanrovanSQLiteCategory metadataCat = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == issueCat.Id) && (t.Type == "metadata") && (t.Item == key) select t).FirstOrDefault();

			if (metadataCat == null)
			{
				return defaultValue;
			}

			// handle localizations if any
			var locs = (from t in db.Table<LanrovanSQLiteCatalogLocalization>() where (t.CategoryId == metadataCat.Id) select t);
			if (locs.Count() > 0)
			{
				foreach (string localizationCode in LocalizationsPriority) // priority
				{
					var loc = locs.Where(x => x.Language == localizationCode).FirstOrDefault();
					// Walking the priority list stops at the issue's own language. For example,
					// with priority ["de","it","en"], issue language "it" and only an "en" row,
					// "de" has no row and "it" returns the default, so "en" is never reached.
					if (loc == null && localizationCode == defaultLocalization)
					{
						return defaultValue;
					}
					else if (loc != null)
					{
						return loc.Item;
					}
				}
			}

			return defaultValue;
		}

		/// <summary>
		/// Returns the default under the key "" plus one entry per priority language with a
		/// localized row. Any failure, including an unknown item id, returns what was gathered so
		/// far.
		/// </summary>
		public override Dictionary<string, string> GetItemLocalizedMetadata(string itemId, CatalogItem.LocalizableProperties locProp)
		{
			Dictionary<string, string> localizedMetadata = new Dictionary<string, string>();

			string key = "";

			try
			{
				// ElementAt(0) throws for an unknown code, and the catch then returns the empty
				// dictionary.
				var issue = (from t in db.Table<LanrovanSQLiteIssue>() where (t.Code == itemId) select t).ElementAt(0);
				if (issue == null)
				{
					return localizedMetadata;
				}

				// try first locating it in the issue based on the catalog

				switch (locProp)
				{
					// Titles and descriptions take their default from issue columns; the other
					// properties take it from the properties table below.
					case CatalogItem.LocalizableProperties.LocalizedTitles:
						localizedMetadata.Add("", issue.Label);
						key = "label";
						break;
					case CatalogItem.LocalizableProperties.LocalizedDescriptions:
						localizedMetadata.Add("", issue.Teaser);
						key = "abstract";
						break;
					case CatalogItem.LocalizableProperties.LocalizedAuthors:
						key = "author";
						break;
					case CatalogItem.LocalizableProperties.LocalizedCopyrights:
						key = "copyright";
						break;
					case CatalogItem.LocalizableProperties.LocalizedPublishers:
						key = "publisher";
						break;
					case CatalogItem.LocalizableProperties.LocalizedCoverImages:
						key = "coverimage";
						break;
					case CatalogItem.LocalizableProperties.LocalizedPagesCounts:
						key = "pagescount";
						break;
					default:
						return localizedMetadata;
				}

				// try getting from issue properties table
				LanrovanSQLiteIssueProperties issueProp = (from t in db.Table<LanrovanSQLiteIssueProperties>() where (t.IssueId == issue.Id) && (t.Name == key) select t).FirstOrDefault();
				// The property value fills "" only when a column default was not already stored
				// there.
				if (issueProp != null && !localizedMetadata.ContainsKey(""))
				{
					localizedMetadata.Add("", issueProp.Value);
				}

				LanrovanSQLiteCategory issueCat = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == appdataIssuesCatId) && (t.Type == "issueref") && (t.Item == issue.Code) select t).FirstOrDefault();

				if (issueCat != null)
				{
					LanrovanSQLiteCategory metadataCat = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == issueCat.Id) && (t.Type == "metadata") && (t.Item == key) select t).FirstOrDefault();

					if (metadataCat != null)
					{
						var locs = (from t in db.Table<LanrovanSQLiteCatalogLocalization>() where (t.CategoryId == metadataCat.Id) select t);
						if (locs.Count() > 0)
						{
							// Unlike GetIssueMetadata, every priority language with a row is
							// collected, not just the first.
							foreach (string localizationCode in LocalizationsPriority) // priority
							{
								var loc = locs.Where(x => x.Language == localizationCode).FirstOrDefault();
								if (loc != null)
								{
									localizedMetadata.Add(loc.Language, loc.Item);
								}
							}
						}
					}
				}

				// special cover handling
				if (locProp == CatalogItem.LocalizableProperties.LocalizedCoverImages)
				{
					// Every entry, including the default, is a relative path and is joined onto
					// the extras URI.
					Dictionary<string, string> localizedImages = new Dictionary<string, string>();
					foreach (KeyValuePair<string, string> p in localizedMetadata)
					{
						localizedImages.Add(p.Key, Path.Combine(ShelfInstanceManager.GetConfigValue("shelf.backend.lanrovan.extras.uri"), p.Value));
					}
					localizedMetadata = localizedImages;
				}
			}
			catch (Exception)
			{
			}

			return localizedMetadata;
		}

		/// <summary>
		/// Builds the list once and caches it until PurgeCaches. A missing "meta-keys" root yields
		/// an empty list, which is also cached.
		/// </summary>
		public override List<CatalogItemMetadataKey> GetItemMetadataKeys()
		{
			if (ItemMetadataKeys != null)
			{
				return ItemMetadataKeys;
			}

			ItemMetadataKeys = new List<CatalogItemMetadataKey>();

			LanrovanSQLiteCategory metaKeysCat = (from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == null) && (t.Type == "metadata") && (t.Item == "meta-keys") select t).FirstOrDefault();

			if (metaKeysCat == null)
			{
				return ItemMetadataKeys;
			}

			int metaKeysCatId = metaKeysCat.Id;

			// Keys keep their Position order under the meta-keys root, and each key's display name
			// is localized.
			foreach (var keyCat in from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == metaKeysCatId) && (t.Type == "key") orderby t.Position select t)
			{

				// A key that fails while being built is skipped, and the remaining keys are still
				// added.
				try
				{
					CatalogItemMetadataKey metaKeyDef = new CatalogItemMetadataKey
					{
						Name = keyCat.Item,
						LocalizedName = GetCatValue(keyCat),
						Values = new List<CatalogItemMetadataValue>()
					};

					// "flag" children switch on search or details inclusion, and "value" children
					// define known values with localized labels.
					foreach (var valueCat in from t in db.Table<LanrovanSQLiteCategory>() where (t.Parent == keyCat.Id) orderby t.Position select t)
					{
						switch (valueCat.Type)
						{
							case "flag":
								switch (valueCat.Item)
								{
									case "include-in-search":
										metaKeyDef.IncludeInSearch = true;
										break;
									case "include-in-details":
										metaKeyDef.IncludeInDetails = true;
										break;
								}
								break;
							case "value":
								var metaValueDef = new CatalogItemMetadataValue
								{
									KeyName = metaKeyDef.Name,
									Value = valueCat.Item,
									LocalizedValue = GetCatValue(valueCat)
								};
								metaKeyDef.Values.Add(metaValueDef);

								break;
						}
					}

					// Each distinct value actually stored for this key in the properties table is
					// appended with itself as label. These come after the defined values, so a
					// value can appear twice and the defined one is listed first.
					foreach (var val in (from issueProp in db.Table<LanrovanSQLiteIssueProperties>().Where(x => x.Name == metaKeyDef.Name) select issueProp.Value).ToList().Distinct())
					{
						var metaValueDef = new CatalogItemMetadataValue
						{
							KeyName = metaKeyDef.Name,
							Value = val,
							LocalizedValue = val
						};
						metaKeyDef.Values.Add(metaValueDef);
					}

					ItemMetadataKeys.Add(metaKeyDef);
				}
				catch
				{
				}
			}

			return ItemMetadataKeys;
		}

		#endregion

	}

}
