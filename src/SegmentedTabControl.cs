using System.Windows.Input;
using Xamarin.Forms;

namespace ValroVan
{
    /// <summary>
    /// A row of segments, one per child view, of which one is selected. The selected segment takes
    /// the tint as background; a tap on a segment selects it and runs Command with its index.
    /// </summary>
    public class SegmentedTabControl : Grid
    {
        public static readonly BindableProperty SelectedSegmentProperty = BindableProperty.Create(
            nameof(SelectedSegment), typeof(int), typeof(SegmentedTabControl), 0, propertyChanged: RefreshSegments);

        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(
            nameof(TintColor), typeof(Color), typeof(SegmentedTabControl), Color.Black, propertyChanged: RefreshSegments);

        public static readonly BindableProperty SelectedSegmentTextColorProperty = BindableProperty.Create(
            nameof(SelectedSegmentTextColor), typeof(Color), typeof(SegmentedTabControl), Color.White, propertyChanged: RefreshSegments);

        public static readonly BindableProperty UnselectedSegmentTextColorProperty = BindableProperty.Create(
            nameof(UnselectedSegmentTextColor), typeof(Color), typeof(SegmentedTabControl), Color.Black, propertyChanged: RefreshSegments);

        public static readonly BindableProperty UnselectedSegmentBackgroundColorProperty = BindableProperty.Create(
            nameof(UnselectedSegmentBackgroundColor), typeof(Color), typeof(SegmentedTabControl), Color.White, propertyChanged: RefreshSegments);

        public int SelectedSegment
        {
            get { return (int)GetValue(SelectedSegmentProperty); }
            set { SetValue(SelectedSegmentProperty, value); }
        }

        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }

        public Color SelectedSegmentTextColor
        {
            get { return (Color)GetValue(SelectedSegmentTextColorProperty); }
            set { SetValue(SelectedSegmentTextColorProperty, value); }
        }

        public Color UnselectedSegmentTextColor
        {
            get { return (Color)GetValue(UnselectedSegmentTextColorProperty); }
            set { SetValue(UnselectedSegmentTextColorProperty, value); }
        }

        public Color UnselectedSegmentBackgroundColor
        {
            get { return (Color)GetValue(UnselectedSegmentBackgroundColorProperty); }
            set { SetValue(UnselectedSegmentBackgroundColorProperty, value); }
        }

        /// <summary>
        /// Run with the index of the segment the user picked.
        /// </summary>
        public ICommand Command { get; set; }

        public SegmentedTabControl()
        {
            // The tint shows through the 1 px gaps as the border between segments.
            Padding = 1;
            ColumnSpacing = 1;
            RowSpacing = 0;
            UpdateSegments();
        }

        /// <summary>
        /// Selects the segment and runs Command with its index, as a tap on it does.
        /// </summary>
        public void UpdateSelectedItem(int index)
        {
            SelectedSegment = index;
            Command?.Execute(index);
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);

            if (child is View view)
            {
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                SetColumn(view, Children.IndexOf(view));
                if (view is Label label)
                {
                    label.HorizontalTextAlignment = TextAlignment.Center;
                    label.VerticalTextAlignment = TextAlignment.Center;
                }
                view.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => UpdateSelectedItem(Children.IndexOf(view)))
                });
                UpdateSegments();
            }
        }

        static void RefreshSegments(BindableObject bindable, object oldValue, object newValue)
        {
            ((SegmentedTabControl)bindable).UpdateSegments();
        }

        void UpdateSegments()
        {
            BackgroundColor = TintColor;
            for (int i = 0; i < Children.Count; i++)
            {
                var selected = i == SelectedSegment;
                Children[i].BackgroundColor = selected ? TintColor : UnselectedSegmentBackgroundColor;
                if (Children[i] is Label label)
                {
                    label.TextColor = selected ? SelectedSegmentTextColor : UnselectedSegmentTextColor;
                }
            }
        }
    }
}
