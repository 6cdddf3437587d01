/*
 * Turns a playing flag into a player button image: play when the flag is false, pause otherwise.
 * It also serves itself as a XAML markup extension.
 */
using ValroVan.Droid;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    public class IsPlayingToIconConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value == false ? "mp_play.png" : "mp_pause.png"; 
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        /// <summary>
        /// Returning this lets XAML use the converter inline without a resource entry.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }

}
