// Stand-in for FFImageLoading.Transformations: the blur a CachedImage names; the stand-in host draws no pixels, so it only keeps its radius.
namespace FFImageLoading.Transformations
{
    public class BlurredTransformation : ITransformation
    {
        public double Radius { get; set; }
    }
}
