// Stand-in for Mono.Android's Android.Icu: currency formatting done by System.Globalization.
using System.Globalization;
using System.Linq;

namespace Android.Icu.Util
{
    public class Currency : Java.Lang.Object
    {
        Currency(string currencyCode, string symbol) { CurrencyCode = currencyCode; Symbol = symbol; }

        public string CurrencyCode { get; }
        internal string Symbol { get; }

        /// <summary>The symbol is the one a region using the currency writes, the region of the current culture first.</summary>
        public static Currency GetInstance(string currencyCode)
        {
            var regions = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c => new RegionInfo(c.Name)).Where(r => r.ISOCurrencySymbol == currencyCode);
            var region = regions.FirstOrDefault(r => r.Name == RegionOf(CultureInfo.CurrentCulture)) ?? regions.FirstOrDefault();
            return new Currency(currencyCode, region?.CurrencySymbol ?? currencyCode);
        }

        static string RegionOf(CultureInfo culture)
        {
            try { return new RegionInfo(culture.Name).Name; }
            catch (System.ArgumentException) { return null; }
        }
    }
}

namespace Android.Icu.Text
{
    public class NumberFormat : Java.Lang.Object
    {
        readonly NumberFormatInfo format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
        Android.Icu.Util.Currency currency;

        NumberFormat() { }

        /// <summary>A currency format of the current culture.</summary>
        public static NumberFormat CurrencyInstance => new NumberFormat();

        public int MaximumFractionDigits
        {
            get => format.CurrencyDecimalDigits;
            set => format.CurrencyDecimalDigits = value;
        }

        public Android.Icu.Util.Currency Currency
        {
            get => currency;
            set { currency = value; format.CurrencySymbol = value.Symbol; }
        }

        public string Format(double number) => number.ToString("C", format);
    }
}
