// Stand-in for FFImageLoading.Forms: CachedImage is a plain Xamarin.Forms Image (no cache, no downsampling, transformations kept but not drawn).
using System.Collections.Generic;
using Xamarin.Forms;

namespace FFImageLoading
{
    public interface ITransformation
    {
    }
}

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
        public static readonly BindableProperty DownsampleToViewSizeProperty = BindableProperty.Create(nameof(DownsampleToViewSize), typeof(bool), typeof(CachedImage), false);

        public bool DownsampleToViewSize
        {
            get => (bool)GetValue(DownsampleToViewSizeProperty);
            set => SetValue(DownsampleToViewSizeProperty, value);
        }

        public List<ITransformation> Transformations { get; } = new List<ITransformation>();
    }
}

namespace FFImageLoading.Forms.Platform
{
    public static class CachedImageRenderer
    {
        /// <summary>Nothing to register: the host draws a CachedImage as the Image it is.</summary>
        public static void Init(bool enableFastRenderer)
        {
        }
    }
}
