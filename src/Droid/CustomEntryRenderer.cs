/*
 * Replaces the Android renderer for every Xamarin.Forms Entry so that focus, unfocus and some text
 * changes each call EntryHelper.FixParentScrollView on the entry.
 */
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Entry), typeof(ValroVan.Droid.CustomEntryRenderer))]

namespace ValroVan.Droid
{
    using Xamarin.Forms;
    using Xamarin.Forms.Platform.Android;

    public class CustomEntryRenderer : EntryRenderer
    {
        public CustomEntryRenderer(Android.Content.Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // Handlers are attached only when a new element arrives.
            if (e.NewElement != null)
            {
                Element.Unfocused += (sender, args) => EntryHelper.FixParentScrollView(Element);
                Element.Focused += (sender, args) => EntryHelper.FixParentScrollView(Element);
                Element.TextChanged += (sender, args) =>
                {
                    // Fires only when text goes from empty to more than one character at once,
                    // e.g. "" to "ab" by paste or autofill, not "" to "a" by typing.
                    if (string.IsNullOrEmpty(args.OldTextValue) && args.NewTextValue.Length > 1)
                        EntryHelper.FixParentScrollView(Element);
                };
            }
        }
    }
}
