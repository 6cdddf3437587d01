/*
 * Grid that pairs a label in a star-sized column with a switch in an auto-sized column, exposing
 * the label's text and font size and the switch's colour and state as its own properties.
 * IsToggled is backed by a bindable property kept in step with the inner switch in both
 * directions, and a tap anywhere on the grid flips the switch.
 */
using Xamarin.Forms;

namespace WelteLix
{
    public class SwitchWithLabel : Grid
    {
        #region Bindable Properties

        /// <summary>
        /// Toggled state.
        /// </summary>
        public static readonly BindableProperty IsToggledProperty =
            BindableProperty.Create("IsToggled", typeof(bool), typeof(SwitchWithLabel), false,  propertyChanged: (bindable, oldvalue, newvalue) =>
            {
                (bindable as SwitchWithLabel)._switch.IsToggled = (bool)newvalue;
            }
            );

        #endregion

        #region Properties

        public string Text
        {
            get { return _label.Text; }
            set
            {
                if (Text == value)
                    return;

                _label.Text = value;
                // The switch carries the text as its accessible name, because the label is kept
                // out of the accessibility tree.
                AutomationProperties.SetName(_switch, value);
                OnPropertyChanged();
            }
        }

        public double FontSize
        {
            get { return _label.FontSize; }
            set
            {
                if (FontSize == value)
                    return;

                _label.FontSize = value;
                OnPropertyChanged();
            }
        }



        public Color OnColor
        {
            get { return _switch.OnColor; }
            set
            {
                if (OnColor == value)
                    return;

                _switch.OnColor = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Gets or sets the toggled state.
        /// </summary>
        /// <value>The is toggled.</value>
        public bool IsToggled
        {
            get { return _switch.IsToggled; }
            set
            {
                if (IsToggled == value)
                    return;

                // SetValue runs the propertyChanged callback, which sets the inner switch; the
                // getter then reads the new value back from the switch.
                SetValue(IsToggledProperty, value);

                OnPropertyChanged();
            }
        }

        #endregion

        private readonly Xamarin.Forms.Label _label;
        private readonly Switch _switch;

        public event System.EventHandler Toggled;

        public SwitchWithLabel()
        {
            _label = new Xamarin.Forms.Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            AutomationProperties.SetIsInAccessibleTree(_label, false);

            _switch = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };

            // Any change of the inner switch, whether from the user or from the callback, is
            // written back to IsToggledProperty and raised as Toggled; writing back an equal value
            // doesn't run the callback again.
            _switch.Toggled += (o, e) => { ((IElementController)this).SetValueFromRenderer(IsToggledProperty, e.Value); Toggled?.Invoke(this, System.EventArgs.Empty); };

            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

            Children.Add(_label, 0, 0);
            Children.Add(_switch, 1, 0);

            // A tap anywhere on the grid, the label included, toggles the inner switch, so it
            // follows the same path as a direct toggle.
            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { _switch.IsToggled = !_switch.IsToggled; })
            });
        }
    }
}
