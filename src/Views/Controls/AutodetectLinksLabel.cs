/*
 * Label subclass that adds a bindable LinkColor property, two-way by default; the setter skips
 * equal values and raises a LinkColor change notification after storing a new one.
 */
using Xamarin.Forms;

namespace ValroVan.Views.Controls
{
    public class AutodetectLinksLabel : Label
    {
        public static readonly BindableProperty LinkColorProperty =
            BindableProperty.Create("LinkColor", typeof(Color), typeof(AutodetectLinksLabel), null, BindingMode.TwoWay);

        public Color LinkColor
        {
            get { return (Color)GetValue(LinkColorProperty); }
            set
            {
                if (LinkColor == value) return;
                SetValue(LinkColorProperty, value);
                OnPropertyChanged("LinkColor");
            }
        }
    }
}
