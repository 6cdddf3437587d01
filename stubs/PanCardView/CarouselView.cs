// Stand-in for PanCardView: a carousel of cards bound to items, with its indicators as children; the stand-in host draws no swipes.
using System.Collections;
using Xamarin.Forms;

namespace PanCardView
{
    public class CarouselView : AbsoluteLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselView));

        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(CarouselView), 0, BindingMode.TwoWay);

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public DataTemplate ItemTemplate { get; set; }

        public bool IsCyclical { get; set; }
    }
}

namespace PanCardView.Controls
{
    public class IndicatorsControl : StackLayout
    {
        public Style SelectedIndicatorStyle { get; set; }

        public Style UnselectedIndicatorStyle { get; set; }
    }
}

namespace PanCardView.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>The number of items of any sequence (ThemeManager counts its ids with it).</summary>
        public static int Count(this IEnumerable collection)
        {
            var count = 0;
            foreach (var item in collection)
            {
                count++;
            }
            return count;
        }
    }
}

namespace PanCardView.Processors
{
    /// <summary>How cards move when swiped; the stand-in moves none. Here so that the namespace files import exists.</summary>
    public interface ICardProcessor
    {
    }
}
