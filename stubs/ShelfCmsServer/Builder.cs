// Stand-in for the ShelfCMS backend: builds the payloads, covers and catalog.sqlite it serves from the shipped sources.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SQLite;

namespace ShelfCmsServer
{
    public static class Builder
    {
        /// <summary>
        /// Lays every item's source out under www/build/{id}, fills each empty source file by its
        /// kind (.png, .mp3, .pdf, index.db), then sends a pdf item's payload.pdf as is and zips
        /// the others; covers are placeholders, and the catalog refers to them under baseUrl.
        /// </summary>
        public static void Build(CatalogData data, string www, string baseUrl)
        {
            if (Directory.Exists(www))
                Directory.Delete(www, true);
            var covers = Directory.CreateDirectory(Path.Combine(www, "covers")).FullName;
            var payloads = Directory.CreateDirectory(Path.Combine(www, "payloads")).FullName;

            foreach (var item in data.Items)
            {
                var folder = Path.Combine(www, "build", item.Id);
                var prefix = "Data/Payloads/" + item.Source + "/";
                foreach (var name in CatalogData.Resources(prefix))
                {
                    var path = Path.Combine(folder, name.Substring(prefix.Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, CatalogData.Resource(name));
                }
                foreach (var path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => new FileInfo(f).Length == 0))
                    Generate(path, item);

                var payload = Path.Combine(payloads, item.PayloadFile(false));
                if (item.Format == "pdf")
                    File.Copy(Path.Combine(folder, "payload.pdf"), payload);
                else
                    Zip(folder, payload);
                if (item.Proof)
                    File.Copy(payload, Path.Combine(payloads, item.PayloadFile(true)));

                foreach (var localization in data.Localizations)
                    File.WriteAllBytes(Path.Combine(covers, CatalogDb.CoverName(item.Id, localization.Code)), Png(240, 320, item.Id + localization.Code));
            }
            foreach (var page in data.Pages)
                File.WriteAllBytes(Path.Combine(covers, "page-" + page.Id + ".png"), Png(320, 180, page.Id));
            foreach (var card in data.Pages.SelectMany(p => p.Sections).SelectMany(s => s.Cards))
                File.WriteAllBytes(Path.Combine(covers, "card-" + card.Name + ".png"), Png(640, 240, card.Name));

            CatalogDb.Write(data, Path.Combine(www, "catalog.sqlite"), baseUrl + "covers/", payloads);
        }

        static void Generate(string path, ItemData item)
        {
            switch (Path.GetExtension(path))
            {
                case ".png":
                    File.WriteAllBytes(path, Png(120, 160, item.Id + path));
                    break;
                case ".mp3":
                    File.WriteAllBytes(path, SilentMp3(item.AudioSeconds));
                    break;
                case ".pdf":
                    File.WriteAllBytes(path, Pdf(item.Title[item.Language]));
                    break;
                case ".db":
                    WriteSearchIndex(path);
                    break;
            }
        }

        static void Zip(string folder, string zipFile)
        {
            // An EPUB's mimetype goes first and stored, as the format asks.
            var names = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                                 .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
                                 .OrderBy(n => n != "mimetype").ThenBy(n => n, StringComparer.Ordinal);
            using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (var name in names)
                    zip.CreateEntryFromFile(Path.Combine(folder, name), name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            }
        }

        /// <summary>
        /// The XPUB search index: table PAGE with the 1-based page number and the text of each
        /// page the rendition's OPF lists (items with a pageid, in order).
        /// </summary>
        static void WriteSearchIndex(string dbPath)
        {
            var rendition = Path.GetDirectoryName(Path.GetDirectoryName(dbPath));
            XNamespace containerNs = "urn:oasis:names:tc:opendocument:xmlns:container";
            var container = XDocument.Load(Path.Combine(rendition, "META-INF", "container.xml"));
            var opf = Path.Combine(rendition, container.Root.Element(containerNs + "rootfiles").Element(containerNs + "rootfile").Attribute("full-path").Value);
            var pages = XDocument.Load(opf).Descendants().Where(e => e.Name.LocalName == "item" && e.Attribute("pageid") != null)
                                 .Select(e => Path.Combine(Path.GetDirectoryName(opf), e.Attribute("href").Value)).ToList();
            using (var db = new SQLiteConnection(dbPath))
            {
                db.Execute("CREATE TABLE PAGE (pageIndex INTEGER PRIMARY KEY, indexedText TEXT)");
                for (int i = 0; i < pages.Count; i++)
                {
                    var body = XDocument.Load(pages[i]).Descendants().First(e => e.Name.LocalName == "body");
                    var text = string.Join(" ", body.DescendantNodes().OfType<XText>().Select(t => t.Value.Trim()).Where(t => t.Length > 0));
                    db.Execute("INSERT INTO PAGE (pageIndex, indexedText) VALUES (?, ?)", i + 1, text);
                }
            }
        }

        /// <summary>
        /// A blank placeholder picture of one colour, picked from the seed.
        /// </summary>
        public static byte[] Png(int width, int height, string seed)
        {
            var colour = MD5.HashData(Encoding.UTF8.GetBytes(seed));
            int stride = 1 + width * 3;
            var raw = new byte[height * stride];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width * 3; x++)
                    raw[y * stride + 1 + x] = (byte)(128 + colour[x % 3] / 2);
            var idat = new MemoryStream();
            using (var zlib = new ZLibStream(idat, CompressionLevel.Optimal, true))
                zlib.Write(raw);

            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; // bit depth
            header[9] = 2; // truecolour
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            PngChunk(png, "IHDR", header);
            PngChunk(png, "IDAT", idat.ToArray());
            PngChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void PngChunk(Stream png, string type, byte[] body)
        {
            var typed = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
            var number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, body.Length);
            png.Write(number);
            png.Write(typed);
            uint crc = 0xFFFFFFFF;
            foreach (var b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            png.Write(number);
        }

        /// <summary>
        /// MPEG-1 Layer III frames, 128 kbit/s, 44.1 kHz, mono: 417 bytes of 1152 samples each,
        /// whose all-zero side information decodes to silence.
        /// </summary>
        static byte[] SilentMp3(int seconds)
        {
            int frames = seconds * 44100 / 1152 + 1;
            var mp3 = new byte[frames * 417];
            for (int i = 0; i < frames; i++)
            {
                mp3[i * 417] = 0xFF;
                mp3[i * 417 + 1] = 0xFB;
                mp3[i * 417 + 2] = 0x90;
                mp3[i * 417 + 3] = 0xC4;
            }
            return mp3;
        }

        /// <summary>
        /// A two-page PDF with the title on each page and an outline entry per page.
        /// </summary>
        public static byte[] Pdf(string title)
        {
            string Text(string s) => "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R /Outlines 3 0 R /PageMode /UseOutlines >>",
                "<< /Type /Pages /Kids [6 0 R 8 0 R] /Count 2 >>",
                "<< /Type /Outlines /First 4 0 R /Last 5 0 R /Count 2 >>",
                "<< /Title (Page 1) /Parent 3 0 R /Next 5 0 R /Dest [6 0 R /Fit] >>",
                "<< /Title (Page 2) /Parent 3 0 R /Prev 4 0 R /Dest [8 0 R /Fit] >>"
            };
            for (int page = 1; page <= 2; page++)
            {
                var content = $"BT /F1 20 Tf 40 340 Td {Text(title)} Tj 0 -40 Td {Text("Page " + page)} Tj ET";
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /Resources << /Font << /F1 10 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            }
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
