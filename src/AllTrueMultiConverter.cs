/*
 * Reduces several bound values to one boolean that is true only when every value is true; null
 * counts as false, and an empty array gives true.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace ValroVan
{
    public class AllTrueMultiConverter : IMultiValueConverter
    {
        //Convert from the source object to the target object
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return values.Cast<bool?>().All(x => x == true);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Always returns two copies of the incoming bool.
            return Enumerable.Repeat((bool)value, 2).Cast<object>().ToArray();
        }
    }

}
