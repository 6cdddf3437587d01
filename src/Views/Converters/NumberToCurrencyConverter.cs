/*
 * Value converter that shows a number as currency and reads typed text back as an amount in cents.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace ValroVan.Views.Converters
{

    public class NumberToCurrencyConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Parse and the "C" format both use the current thread culture, not the culture
            // argument.
            return decimal.Parse(value.ToString()).ToString("C");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Keeps digits only and treats the last two as cents: "$12.34" gives 1234, then 12.34.
            // Empty, overflowing or zero input gives 0.
            var digitsOnly = Regex.Replace(value.ToString(), @"\D", "");

            if (digitsOnly.Length <= 0)
                return decimal.Zero;

            if (!long.TryParse(digitsOnly, out var result))
                return decimal.Zero;

            if (result <= 0)
                return decimal.Zero;

            return (decimal)result / 100;
        }
    }
}
