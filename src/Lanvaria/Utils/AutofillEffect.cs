/*
 * Routing effect resolved as Effects.AutofillEffect, carrying an autofill content type to platform
 * code.
 */
using System;
using Xamarin.Forms;

namespace Lanvaria.Utils
{
    public class AutofillEffect : RoutingEffect
    {
        public AutofillContentType Type { get; set; }

        public AutofillEffect()
          : base("Effects.AutofillEffect")
        {
        }
    }
}
