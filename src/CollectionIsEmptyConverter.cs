using System;
using System.Collections;
using System.Globalization;
using Xamarin.Forms;

namespace ValroVan
{
    /// <summary>
    /// True when the bound collection is null or holds no element.
    /// </summary>
    public class CollectionIsEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is IEnumerable collection)
            {
                return !collection.GetEnumerator().MoveNext();
            }
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
