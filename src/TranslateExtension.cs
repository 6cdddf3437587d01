/*
 * XAML markup extension that looks up Text as a key in the embedded LocalizedStrings resources for
 * App.CurrentCulture, returning the key itself when no translation exists and an empty string when
 * Text is null.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
	[ContentProperty ("Text")]
	public class TranslateExtension : IMarkupExtension
	{
		const string ResourceId = "ValroVan.LocalizedStrings";

		private CultureInfo ci => App.CurrentCulture;

		public string Text { get; set; }

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			if (Text == null)
			{
				return "";
			}

			var resourceManager = new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);

			var translation = resourceManager.GetString(Text, ci);
			if (translation == null)
			{
				translation = Text;
			}

			return translation;
		}
	}
}
