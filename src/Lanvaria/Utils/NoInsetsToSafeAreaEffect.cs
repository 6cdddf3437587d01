/*
 * Routing effect with no settings, resolved by the platform effect registered as
 * Effects.NoInsetsToSafeAreaEffect.
 */
using Xamarin.Forms;

namespace Lanvaria.Utils
{
    public class NoInsetsToSafeAreaEffect : RoutingEffect
    {
        public NoInsetsToSafeAreaEffect()
            : base("Effects.NoInsetsToSafeAreaEffect")
        {
        }
    }
}
