/*
 * String and URL helpers, mostly extension methods: Base64 and hex encoding, lowercasing a list,
 * human-readable byte sizes, joining and trimming URLs, per-segment URL encoding and decoding, and
 * a SQL-style timestamp. Each method works on its input alone and shares no state.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValroVan
{
    public static class StringUtils
    {
        public static string Base64Encode(this string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(this string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static string ToHexString(this byte[] ba)
        {
            // Two lowercase hex digits per byte, so the capacity is exact; bytes 0x0A, 0xFF give
            // "0aff".
            var hex = new StringBuilder(ba.Length * 2);

            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);

            return hex.ToString();
        }

        public static List<string> ToLower(this List<string> list)
        {
            return list.Select(x => x.ToLowerInvariant()).ToList();
        }

        /// <summary>
        /// Picks the first unit whose next power of 1024 exceeds the size. For 1536, the check
        /// fails at i=0 (1536 &lt; 1024) and passes at i=1, giving round(15)/10 = 1.5 and "1.5 KB",
        /// with the decimal separator taken from App.CurrentCulture; bytes print without decimals,
        /// e.g. "512 bytes".
        /// </summary>
        public static string SizeString(ulong size)
        {
            string[] sizes = { "bytes", "KB", "MB", "GB", "TB" };

            for (int i = 0; i <= 4; i++)
            {
                var sizePower = Math.Pow(1024, i + 1);

                // The i == 4 check forces TB for anything at or above 1024^5, so the final return
                // null is not reached.
                if (Math.Abs((double)size) < sizePower || i == 4)
                {
                    string sizeResult;

                    if (i == 0)
                        sizeResult = ((double)size).ToString("0", App.CurrentCulture.NumberFormat);
                    else
                        sizeResult = (Math.Round(size / Math.Pow(1024, i) * 10) / 10).ToString("0.0", App.CurrentCulture.NumberFormat);

                    return $"{sizeResult} {sizes[i]}";
                }
            }

            return null;
        }

        public static string CombineUrl(this string baseUrl, string relativePath)
        {
            if (string.IsNullOrEmpty(baseUrl))
                return baseUrl;

            if (!baseUrl.EndsWith("/"))
                baseUrl += "/";

            return new Uri(new Uri(baseUrl), relativePath).AbsoluteUri;
        }

        public static string GetParentUrl(this string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            Uri uri = new Uri(url);
            return uri.AbsoluteUri.Remove(uri.AbsoluteUri.Length - uri.Segments.Last().Length);
        }

        /// <summary>
        /// Each segment is encoded on its own so the "/" separators survive. UrlEncode turns spaces
        /// into "+", which becomes "%20" for paths. The colon in the first part is restored so
        /// "https:" stays a scheme, and the colon in the host part so "host:port" stays intact.
        /// </summary>
        public static string EncodeUrlComponents(this string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            var urlComponents = url.Split('/', StringSplitOptions.None);

            for (int i = 0; i < urlComponents.Length; i++)
            {
                urlComponents[i] = WebUtility.UrlEncode(urlComponents[i]);
                urlComponents[i] = urlComponents[i].Replace("+", "%20");

                if (i == 0 || (i == 2 && urlComponents[0].EndsWith(":") && urlComponents[1].Length == 0))
                    urlComponents[i] = urlComponents[i].Replace("%3A", ":");
            }

            return string.Join("/", urlComponents);
        }

        /// <summary>
        /// Reverses EncodeUrlComponents segment by segment; UrlDecode also turns a literal "+" into
        /// a space.
        /// </summary>
        public static string DecodeUrlComponents(this string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            var urlComponents = url.Split('/', StringSplitOptions.None);

            for (int i = 0; i < urlComponents.Length; i++)
            {
                urlComponents[i] = WebUtility.UrlDecode(urlComponents[i]);
            }

            return string.Join("/", urlComponents);
        }

        public static string ToSqlDateTime(this DateTime datetime)
        {
            // Fields are zero-padded and hours use a 24-hour clock, giving year-month-day
            // hours:minutes:seconds with no fractions or time zone.
            return datetime.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
