// Stand-in for Plugin.StoreReview: there is no store here; asking for a review only shows that it was asked.
using System.Threading.Tasks;
using StandIn;

namespace Plugin.StoreReview
{
    public static class CrossStoreReview
    {
        public static bool IsSupported => true;

        public static StoreReviewImplementation Current { get; } = new StoreReviewImplementation();
    }

    public class StoreReviewImplementation
    {
        public Task RequestReview(bool testMode)
        {
            Host.Print("[store review] review requested");
            return Task.CompletedTask;
        }
    }
}
