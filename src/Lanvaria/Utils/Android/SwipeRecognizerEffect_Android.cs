/*
 * Android side of SwipeRecognizerEffect: it feeds the view's touch events to a GestureDetector and
 * turns quick horizontal drags into SwipeLeftCommand or SwipeRightCommand. FancyGestureListener
 * sums scroll distances from each touch-down and fires at most one swipe per touch sequence.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Lanvaria.Utils;
using Lanvaria.Utils.Android;
using PlatformView = Android.Views.View;

[assembly: ResolutionGroupName("Effects")]
[assembly: ExportEffect(typeof(SwipeRecognizerEffect_Android), "SwipeRecognizerEffect")]

namespace Lanvaria.Utils.Android
{
    public class SwipeRecognizerEffect_Android : PlatformEffect
    {
        FancyGestureListener _listener;
        GestureDetector _detector;

        protected override void OnAttached()
        {
            try
            {
                var effect = (SwipeRecognizerEffect)Element.Effects.FirstOrDefault(e => e is SwipeRecognizerEffect);
                if (effect != null)
                {
                    // Uses the native control if present, else the container; with neither, no
                    // touch handling is attached.
                    PlatformView view = Control ?? Container;
                    if (view == null)
                        return;

                    _listener = new FancyGestureListener();
                    _listener.SwipeLeft += (o, e) => effect.SwipeLeftCommand?.Execute(null);
                    _listener.SwipeRight += (o, e) => effect.SwipeRightCommand?.Execute(null);
                    _detector = new GestureDetector(_listener);

                    view.Touch += HandleTouch;
                }
            }
            catch (Exception)
            {
                // Ignore failures.
            }
        }

        protected override void OnDetached()
        {
        }

        private void HandleTouch(object sender, PlatformView.TouchEventArgs e)
        {
            _detector.OnTouchEvent(e.Event);
            // Leaving Handled false lets the view's own touch handling run after the detector has
            // seen the event.
            e.Handled = false;
        }
    }

    public class FancyGestureListener : GestureDetector.SimpleOnGestureListener
    {
        DateTime? onDownTime;
        float totalDistanceX, totalDistanceY;

        public event EventHandler SwipeLeft;
        public event EventHandler SwipeRight;

        public override bool OnDown(MotionEvent e)
        {
            this.onDownTime = DateTime.Now;
            this.totalDistanceX = 0;
            this.totalDistanceY = 0;
            return true;
        }

        public override bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            if (!this.onDownTime.HasValue)
                return false;

            // Android gives distanceX as previous minus current position, so the sum grows
            // positive when the finger moves left, which fires SwipeLeft.
            this.totalDistanceX += distanceX;
            this.totalDistanceY += distanceY;

            var elapsed = DateTime.Now - this.onDownTime;
            var horzDragTime = TimeSpan.FromSeconds(0.2);
            // Example: a drag of 180 px left and 60 px down within 0.15 s passes, since 180 > 150
            // and 180 > 2 × 60; the same drag after 0.2 s does not.
            if (elapsed < horzDragTime && Math.Abs(this.totalDistanceX) > 150 && Math.Abs(this.totalDistanceX) > Math.Abs(this.totalDistanceY) * 2)
            {
                if (this.totalDistanceX > 0)
                    this.SwipeLeft?.Invoke(this, EventArgs.Empty);
                else
                    this.SwipeRight?.Invoke(this, EventArgs.Empty);

                // Clearing the time blocks further swipes until the next OnDown.
                this.onDownTime = null;
                return true;
            }
            return false;
        }
    }
}
