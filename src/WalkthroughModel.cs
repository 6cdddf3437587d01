/*
 * Data shapes for a JSON walkthrough: a language code, a title, a visual theme and an ordered
 * slide array, with each property bound to a hyphenated JSON key. The theme holds colors and fonts
 * as strings, sizes as integers and line heights as doubles.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValroVan
{
	public class WalkthroughModel
	{
		[JsonProperty("language-code")]
		public string LanguageCode { get; set; }

		[JsonProperty("title")]
		public string Title { get; set; }

		[JsonProperty("theme")]
		public WalkthroughTheme Theme { get; set; }

		[JsonProperty("slides")]
		public WalkthroughSlide[] Slides { get; set; }
	}

	public class WalkthroughTheme
	{
		[JsonProperty("background-color")]
		public string BackgroundColor { get; set; }

		[JsonProperty("title-color")]
		public string TitleColor { get; set; }

		[JsonProperty("title-font")]
		public string TitleFont { get; set; }

		/// <summary>
		/// Json.NET leaves a missing size at 0 and a missing line height at 0.0.
		/// </summary>
		[JsonProperty("title-size")]
		public int TitleSize { get; set; }

		[JsonProperty("title-line-height")]
		public double TitleLineHeight { get; set; }

		[JsonProperty("detail-color")]
		public string DetailColor { get; set; }

		[JsonProperty("detail-font")]
		public string DetailFont { get; set; }

		[JsonProperty("detail-size")]
		public int DetailSize { get; set; }

		[JsonProperty("detail-line-height")]
		public double DetailLineHeight { get; set; }

		[JsonProperty("indicators-color")]
		public string IndicatorsColor { get; set; }
	}
}
