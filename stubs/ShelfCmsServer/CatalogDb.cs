// Stand-in for the ShelfCMS backend: writes catalog.sqlite, the tables and rows the app's catalog reader (LanrovanSQLite) reads.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using SQLite;

namespace ShelfCmsServer
{
    public class CatalogDb
    {
        readonly SQLiteConnection db;
        readonly CatalogData data;
        int lastCategoryId;

        CatalogDb(SQLiteConnection db, CatalogData data)
        {
            this.db = db;
            this.data = data;
        }

        public static string CoverName(string itemId, string language)
        {
            return itemId + "." + language + ".png";
        }

        public static void Write(CatalogData data, string file, string coversUrl, string payloadsFolder)
        {
            using (var db = new SQLiteConnection(file))
            {
                db.Execute("CREATE TABLE category (id INTEGER PRIMARY KEY, parent INTEGER, item TEXT, type TEXT, position INTEGER)");
                db.Execute("CREATE TABLE category_localization (category_id INTEGER, language TEXT, item TEXT, PRIMARY KEY (category_id, language))");
                db.Execute("CREATE TABLE issue (id INTEGER PRIMARY KEY, issue_code TEXT, magazine_id INTEGER, year TEXT, number TEXT, label TEXT, teaser TEXT, sku TEXT, language TEXT, published INTEGER, test INTEGER, free TEXT, release_date TEXT, release_id INTEGER, release_rank INTEGER, summary INTEGER, preview INTEGER, latest_export TEXT)");
                db.Execute("CREATE TABLE issue_properties (issue_id INTEGER, name TEXT, value TEXT, PRIMARY KEY (issue_id, name))");
                db.Execute("CREATE TABLE category_reader_properties (IssueId INTEGER PRIMARY KEY, HDirection INTEGER, VDirection INTEGER, PortraitPages INTEGER, LandscapePages INTEGER)");
                db.Execute("CREATE TABLE publisher (Id INTEGER PRIMARY KEY, Name TEXT)");
                db.Execute("CREATE TABLE magazine (Id INTEGER PRIMARY KEY, PublisherId INTEGER, Name TEXT, DefaultLanguage TEXT, ReleasePeriod TEXT, SharingUrl TEXT, Host TEXT)");
                db.RunInTransaction(() => new CatalogDb(db, data).Fill(coversUrl, payloadsFolder));
            }
        }

        void Fill(string coversUrl, string payloadsFolder)
        {
            var languages = data.Localizations.Select(l => l.Code).ToList();

            // Settings: the languages in priority order (sorted by item) and by name, and the root page.
            int settings = Category(null, "appdata", "settings", 0);
            Category(settings, "localizations", "priority", 0, languages.Select((code, i) => (code, (i + 1).ToString())));
            Category(settings, "localizations", "list", 1, data.Localizations.Select(l => (l.Code, l.Name)));
            Category(settings, "rootpage", data.RootPage, 2);

            int pages = Category(null, "appdata", "pages", 1);
            for (int p = 0; p < data.Pages.Count; p++)
            {
                var page = data.Pages[p];
                int pageCat = Category(pages, "page", page.Id, p, Loc(page.Title));
                if (page.Abstract != null)
                    Category(pageCat, "metadata", "abstract", 0, Loc(page.Abstract));
                if (page.Footer != null)
                    Category(pageCat, "metadata", "footer", 1, Loc(page.Footer));
                Category(pageCat, "coverimage", coversUrl + "page-" + page.Id + ".png", 2);
                for (int s = 0; s < page.Sections.Count; s++)
                    Section(pageCat, page.Sections[s], 3 + s, coversUrl, languages);
            }

            int links = Category(null, "appdata", "links", 2);
            for (int i = 0; i < data.Links.Count; i++)
            {
                int link = Category(links, "link", "link" + (i + 1), i);
                Category(link, "metadata", "label", 0, Loc(data.Links[i].Label));
                Category(link, "metadata", "url", 1, new[] { ((string)null, data.Links[i].Url) });
            }

            // Item keys of the search pickers and the detail view, with their values.
            int metaKeys = Category(null, "metadata", "meta-keys", 3);
            for (int k = 0; k < data.MetaKeys.Count; k++)
            {
                var key = data.MetaKeys[k];
                int keyCat = Category(metaKeys, "key", key.Name, k, Loc(key.Label));
                for (int f = 0; f < key.Flags.Count; f++)
                    Category(keyCat, "flag", key.Flags[f], f);
                for (int v = 0; v < key.Values.Count; v++)
                    Category(keyCat, "value", key.Values[v].Value, key.Flags.Count + v, Loc(key.Values[v].Label));
            }

            db.Execute("INSERT INTO publisher (Id, Name) VALUES (?, ?)", 1, data.Items[0].Publisher);
            db.Execute("INSERT INTO magazine (Id, PublisherId, Name, DefaultLanguage, ReleasePeriod, SharingUrl, Host) VALUES (?, ?, ?, ?, ?, ?, ?)", 1, 1, data.App, languages[0], "", "", "");

            // Issues: columns and properties in the item's own language; the other languages
            // (title, teaser, cover) come from the "issues" category.
            int issues = Category(null, "metadata", "issues", 4);
            for (int i = 0; i < data.Items.Count; i++)
            {
                var item = data.Items[i];
                int id = i + 1;
                db.Execute("INSERT INTO issue (id, issue_code, magazine_id, year, number, label, teaser, sku, language, published, test, free, release_date, release_id, release_rank, summary, preview, latest_export) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                           id, item.Id, 1, item.Released.Substring(0, 4), id.ToString(), item.Title[item.Language], item.Teaser[item.Language], item.Sku, item.Language, true, false,
                           item.Free ? "true" : "false", item.Released, id, id, false, false, item.Released);
                db.Execute("INSERT INTO category_reader_properties (IssueId, HDirection, VDirection, PortraitPages, LandscapePages) VALUES (?, ?, ?, ?, ?)", id, 1, 0, 1, 2);

                var size = new FileInfo(Path.Combine(payloadsFolder, item.PayloadFile(false))).Length / (1024.0 * 1024.0);
                var properties = new Dictionary<string, string>
                {
                    { "payloadformat", item.Format },
                    { "coverimage", coversUrl + CoverName(item.Id, item.Language) },
                    { "author", item.Author },
                    { "publisher", item.Publisher },
                    { "copyright", "© " + item.Released.Substring(0, 4) + " " + item.Publisher },
                    { "pagescount", item.Pagescount },
                    { "filesizemb", size.ToString("0.000", CultureInfo.InvariantCulture) },
                    { "version", item.Version.ToString() },
                    { "tags", item.Tags },
                    { "locked", item.Locked ? "true" : null },
                    { "hasProof", item.Proof ? "true" : null },
                    { "version-proof", item.Proof ? item.Version.ToString() : null }
                };
                foreach (var meta in item.Meta)
                    properties[meta.Key] = meta.Value;
                foreach (var property in properties.Where(kv => kv.Value != null))
                    db.Execute("INSERT INTO issue_properties (issue_id, name, value) VALUES (?, ?, ?)", id, property.Key, property.Value);

                var others = languages.Where(l => l != item.Language).ToList();
                int issueRef = Category(issues, "issueref", item.Id, i);
                Category(issueRef, "metadata", "label", 0, others.Where(item.Title.ContainsKey).Select(l => (l, item.Title[l])));
                Category(issueRef, "metadata", "abstract", 1, others.Where(item.Teaser.ContainsKey).Select(l => (l, item.Teaser[l])));
                Category(issueRef, "metadata", "coverimage", 2, others.Select(l => (l, coversUrl + CoverName(item.Id, l))));
            }
        }

        void Section(int pageCat, SectionData section, int position, string coversUrl, List<string> languages)
        {
            int sectionCat = Category(pageCat, "section", section.Id, position);
            Category(sectionCat, "kind", section.Kind, 0);
            if (section.Title != null)
                Category(sectionCat, "metadata", "title", 1, Loc(section.Title));
            if (section.Abstract != null)
                Category(sectionCat, "metadata", "abstract", 2, Loc(section.Abstract));
            if (section.Css != null)
                Category(sectionCat, "cssClasses", section.Css, 3);
            for (int i = 0; i < section.Items.Count; i++)
                Category(sectionCat, "issueref", section.Items[i], 10 + i);
            for (int i = 0; i < section.Pages.Count; i++)
                Category(sectionCat, "pageref", section.Pages[i], 10 + i);
            if (section.Html != null)
                Category(sectionCat, "html", section.Html[languages[0]], 4, Loc(section.Html));
            if (section.Kind == "cards")
            {
                object Strings(Dictionary<string, string> loc) => loc?.Select(kv => new { translation = kv.Key, @default = kv.Key == languages[0], value = kv.Value }).ToList();
                var cards = section.Cards.Select(c =>
                {
                    var images = languages.Select(l => new { language = l, @default = l == languages[0], url = coversUrl + "card-" + c.Name + ".png" }).ToList();
                    return new { name = c.Name, title = Strings(c.Title), link = Strings(c.Link), pageRef = c.PageRef, itemRef = c.ItemRef, images_mobile = images, images_tablet = images };
                });
                Category(sectionCat, "cards", JsonSerializer.Serialize(new { cards }), 4);
            }
        }

        static IEnumerable<(string, string)> Loc(Dictionary<string, string> values)
        {
            return values?.Select(kv => (kv.Key, kv.Value)) ?? Enumerable.Empty<(string, string)>();
        }

        /// <summary>
        /// A category row and its localizations; a null language is the value for every language.
        /// </summary>
        int Category(int? parent, string type, string item, int position, IEnumerable<(string Language, string Text)> localizations = null)
        {
            int id = ++lastCategoryId;
            db.Execute("INSERT INTO category (id, parent, item, type, position) VALUES (?, ?, ?, ?, ?)", id, parent, item, type, position);
            foreach (var localization in localizations ?? Enumerable.Empty<(string, string)>())
                db.Execute("INSERT INTO category_localization (category_id, language, item) VALUES (?, ?, ?)", id, localization.Language, localization.Text);
            return id;
        }
    }
}
