/*
 * Routing effect resolved as Effects.SwipeRecognizerEffect; the Android effect executes these
 * commands with a null parameter on left or right swipes.
 */
using Xamarin.Forms;

namespace Lanvaria.Utils
{
    public class SwipeRecognizerEffect : RoutingEffect
    {
        public Command SwipeLeftCommand { get; set; }
        public Command SwipeRightCommand { get; set; }

        public SwipeRecognizerEffect()
            : base("Effects.SwipeRecognizerEffect")
        {
        }
    }
}
