// Stand-in for the ShelfCMS backend: the shipped data file (Data/catalog.json) the server builds its catalog from.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace ShelfCmsServer
{
    public class CatalogData
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };

        public string App { get; set; }
        public List<LocalizationData> Localizations { get; set; }
        public string RootPage { get; set; }
        public List<UserData> Users { get; set; }
        public List<CouponData> Coupons { get; set; }
        public List<SubscriptionData> Subscriptions { get; set; }
        public List<LinkData> Links { get; set; }
        public List<MetaKeyData> MetaKeys { get; set; }
        public List<PageData> Pages { get; set; }
        public List<ItemData> Items { get; set; }

        public static CatalogData Load()
        {
            return JsonSerializer.Deserialize<CatalogData>(Resource("Data/catalog.json"), Json);
        }

        public ItemData Item(string id)
        {
            return Items.FirstOrDefault(i => i.Id == id);
        }

        // The shipped files are embedded under their path below the project folder, e.g. "Data/catalog.json".
        public static IEnumerable<string> Resources(string prefix)
        {
            return typeof(CatalogData).Assembly.GetManifestResourceNames().Where(n => n.StartsWith(prefix));
        }

        public static byte[] Resource(string name)
        {
            using (var stream = typeof(CatalogData).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    public class LocalizationData
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class UserData
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Tag { get; set; }
    }

    public class CouponData
    {
        public string Code { get; set; }
        public List<string> Skus { get; set; }
    }

    public class SubscriptionData
    {
        public string Sku { get; set; }
        public int Days { get; set; }
    }

    public class LinkData
    {
        public Dictionary<string, string> Label { get; set; }
        public string Url { get; set; }
    }

    public class MetaKeyData
    {
        public string Name { get; set; }
        public Dictionary<string, string> Label { get; set; }
        public List<string> Flags { get; set; } = new List<string>();
        public List<MetaValueData> Values { get; set; } = new List<MetaValueData>();
    }

    public class MetaValueData
    {
        public string Value { get; set; }
        public Dictionary<string, string> Label { get; set; }
    }

    public class PageData
    {
        public string Id { get; set; }
        public Dictionary<string, string> Title { get; set; }
        public Dictionary<string, string> Abstract { get; set; }
        public Dictionary<string, string> Footer { get; set; }
        public List<SectionData> Sections { get; set; } = new List<SectionData>();
    }

    public class SectionData
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Css { get; set; }
        public Dictionary<string, string> Title { get; set; }
        public Dictionary<string, string> Abstract { get; set; }
        public List<string> Items { get; set; } = new List<string>();
        public List<string> Pages { get; set; } = new List<string>();
        public Dictionary<string, string> Html { get; set; }
        public List<CardData> Cards { get; set; } = new List<CardData>();
    }

    public class CardData
    {
        public string Name { get; set; }
        public Dictionary<string, string> Title { get; set; }
        public Dictionary<string, string> Link { get; set; }
        public string PageRef { get; set; }
        public string ItemRef { get; set; }
    }

    public class ItemData
    {
        public string Id { get; set; }
        public string Sku { get; set; }
        public string Format { get; set; }
        public string Source { get; set; }
        public string Language { get; set; } = "en";
        public bool Free { get; set; }
        public bool Locked { get; set; }
        public bool Proof { get; set; }
        public int Version { get; set; } = 1;
        public Dictionary<string, string> Title { get; set; }
        public Dictionary<string, string> Teaser { get; set; }
        public string Author { get; set; }
        public string Publisher { get; set; }
        public string Released { get; set; }
        public string Pagescount { get; set; }
        public string Tags { get; set; }
        public Dictionary<string, string> Meta { get; set; } = new Dictionary<string, string>();
        // How long each MP3 generated for the item lasts.
        public int AudioSeconds { get; set; } = 2;

        // Locked items and items sold in-app are served only to a user or device holding their SKU.
        public bool NeedsAuthorization => Locked || !Free;

        public string PayloadFile(bool proof)
        {
            return Id + (proof ? "__proof__" : "") + (Format == "pdf" ? ".pdf" : ".zip");
        }
    }
}
