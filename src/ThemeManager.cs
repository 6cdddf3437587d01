/*
 * Loads themes from folders under the themes folder, each described by a theme.xml, and answers
 * lookups by id for colors, icons, pictures, numbers, strings and font attributes. Each lookup
 * asks the current theme first and falls back to the shared "system" theme, which Init reads once.
 * When neither theme has the value, it returns a neutral value: empty, zero, transparent or null.
 * Init must run before GetTheme, because it sets the system model, the default theme and the
 * cache. GetBasicStyleSheet turns many of these values into one Xamarin.Forms CSS string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using PanCardView.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;

namespace ValroVan
{
	public class ThemeManager
	{
		// Private Members
		static List<ThemeManager> CachedThemes;

		public static ThemeManager DefaultTheme { get; private set; }

		/// <summary>
		/// Shared fallback model for every theme instance.
		/// </summary>
		public static ThemeModel SystemThemeModel { get; private set; }

		static string ThemesFolder => FileManager.ThemesFolder;
		static string SystemThemeFolder => System.IO.Path.Combine(ThemesFolder, "system");


		/// <summary>
		/// Loads the system model before the default theme. The cache starts holding the default
		/// theme, so asking for it by name never reloads it.
		/// </summary>
		public static void Init(string defaultThemeName)
		{
			SystemThemeModel = ReadThemeModel("system");
			DefaultTheme = new ThemeManager(defaultThemeName);
			CachedThemes = new List<ThemeManager> {DefaultTheme};
		}

		public static ThemeManager GetTheme(string themeName)
		{
			// An empty name means the default theme. A name not yet cached is loaded once and then
			// kept.
			if (themeName.Length == 0)
				return DefaultTheme;

			var newTheme = CachedThemes.Find(x => x.Name == themeName);
			if (newTheme != null)
				return newTheme;

			// Any failure to read or parse theme.xml returns the default theme without caching it,
			// so a later call tries that name again.
			try
			{
				newTheme = new ThemeManager(themeName);
			}
			catch
			{
				return DefaultTheme;
			}

			CachedThemes.Add(newTheme);
			return newTheme;
		}

		private static ThemeModel ReadThemeModel(string themeName)
		{
			// Loads theme info from theme.xml metadata
			XmlSerializer serializer = new XmlSerializer(typeof (ThemeModel));
			// Reads theme.xml inside the folder named after the theme and deserializes it as a
			// ThemeModel; read and parse errors propagate to the caller.
			TextReader stringReader = new StringReader(FileManager.ReadLocalFile(System.IO.Path.Combine(ThemesFolder, themeName, "theme.xml")));

			return (ThemeModel)serializer.Deserialize(stringReader);
		}

		// Public Instance Object

		public string Name { get; private set; }

		public ThemeModel CurrentThemeModel { get; private set; }
		/// <summary>
		/// Same path as Path. Picture lookups resolve file names against it.
		/// </summary>
		public string CurrentThemeFolder => System.IO.Path.Combine(ThemesFolder, Name);
		public string Path => System.IO.Path.Combine(ThemesFolder, Name);

		// Instance Methods
		public ThemeManager(string themeName)
		{
			Name = themeName;
			// Throws when theme.xml is missing or invalid, which GetTheme relies on to fall back
			// to the default.
			CurrentThemeModel = ReadThemeModel(themeName);
		}

		/// <summary>
		/// Each rule uses ^Type, which in Xamarin.Forms CSS matches that type and its subclasses,
		/// optionally narrowed by a class after the dot. Sizes are written with InvariantCulture,
		/// so 14.5 stays "14.5" even under a culture that uses a comma.
		/// </summary>
		public StyleSheet GetBasicStyleSheet()
		{
			// StyleSheet Format is weird -> we're using an string for this, doesn't support 'extend'

			var sheetData = "";

			// StyleClass for general text
			sheetData += "^Label, ^SearchBar {";
			// Font family is emitted here only when set. Several later rules write their property
			// even when the lookup returns nothing.
			if (!String.IsNullOrWhiteSpace(GetString("text.font.family")))
				sheetData += "font-family: " + GetString("text.font.family") + ";";
			sheetData += "} ";

			sheetData += "^Label.NavBarFont, ^Label.Heading {";
			if (!String.IsNullOrWhiteSpace(GetString("navigationbar.font")))
				sheetData += "font-family: " + GetString("navigationbar.font") + ";";
			sheetData += "} ";

			// StyleClass for 'Main Titles'
			sheetData += "^Label.Heading, ^Label.HeadingFont {";
			sheetData += "color: " + GetColorAsString("detail.title.text.color") + ";";
			sheetData += "font-family: " + GetString("detail.title.font.family") + ";";
			sheetData += "font-size: " + GetFloat("detail.title.font.size").ToString(CultureInfo.InvariantCulture) + ";";
			// Only a "bold" value adds a style. "italic" maps to Italic, which no rule here
			// writes.
			if (GetFontAttributes("detail.title.font.attributes") == FontAttributes.Bold)
			{
				sheetData += "font-style: bold;";
			}
			sheetData += "} ";

			// StyleClass for Button
			sheetData += "^Button {";
			sheetData += "color: " + GetColorAsString("button.default.text.color") + ";";
			if (!String.IsNullOrWhiteSpace(GetString("button.default.font.family")))
				sheetData += "font-family: " + GetString("button.default.font.family") + ";";
			sheetData += "background-color: " + GetColorAsString("button.default.background.color") + ";";
			sheetData += "} ";

			// StyleClass for Switch (On/Off Toggle)
			sheetData += "^Switch {";
			sheetData += "color: " + GetColorAsString("navigationbar.text.color") + ";";
			sheetData += "} ";

			// Slider and ProgressBar
			sheetData += "^Slider {";
			sheetData += "xf-min-track-color: " + GetColorAsString("text.link.color") + ";";
			sheetData += "xf-max-track-color: #aaa;";
			sheetData += "} ";

			sheetData += "^ProgressBar {";
			sheetData += "color: " + GetColorAsString("text.link.color") + ";";
			sheetData += "} ";

			// StyleClass for Button (with alternate color)
			sheetData += "^Button.alt {";
			sheetData += "color: " + GetColorAsString("button.alt.text.color") + ";";
			sheetData += "background-color: " + GetColorAsString("button.alt.background.color") + ";";
			sheetData += "} ";

			// Action Button
			sheetData += "^Button.Action {";
			sheetData += "background-color: " + GetColorAsString("detail.actionbutton.background.color") + ";";
			sheetData += "color: " + GetColorAsString("detail.actionbutton.text.color") + ";";
			sheetData += "font-family: " + GetString("detail.actionbutton.font.family") + ";";
			sheetData += "font-size: " + GetFloat("detail.actionbutton.font.size").ToString(CultureInfo.InvariantCulture) + ";";
			// On macOS the action button gets a fixed height, elsewhere the theme value is only a
			// minimum.
			if (Device.RuntimePlatform == "macOS") {
				sheetData += $"height: {GetInteger("detail.actionbutton.size.h")};";
			}
			else {
				sheetData += $"min-height: {GetInteger("detail.actionbutton.size.h")};";
			}
			sheetData += $"border-radius: {GetInteger("detail.actionbutton.border.radius")};";
			// Border width and color are written only for a width above zero. A missing width
			// reads as 0, which leaves the border off.
			if (GetInteger("detail.actionbutton.border.width") > 0)
			{
				sheetData += $"border-width: {GetInteger("detail.actionbutton.border.width")};";
				sheetData += "border-color: " + GetColorAsString("detail.actionbutton.border.color") + ";";
			}
			// Text case accepts only "upper" or "lower"; any other value adds no transform.
			if (GetString("detail.actionbutton.text.case") == "upper")
			{
				sheetData += "text-transform: uppercase;";
			}
			else if (GetString("detail.actionbutton.text.case") == "lower")
			{
				sheetData += "text-transform: lowercase;";
			}
			sheetData += "} ";

			sheetData += "^Button.Success {";
			sheetData += "background-color: " + GetColorAsString("detail.actionbutton.success.background.color") + ";";
			sheetData += "color: " + GetColorAsString("detail.actionbutton.success.text.color") + ";";
			if (GetInteger("detail.actionbutton.success.border.width") > 0)
			{
				sheetData += $"border-width: {GetInteger("detail.actionbutton.success.border.width")};";
				sheetData += "border-color: " + GetColorAsString("detail.actionbutton.success.border.color") + ";";
			}
			sheetData += "} ";

			sheetData += "^Button.Secondary {";
			sheetData += "background-color: " + GetColorAsString("detail.actionbutton.secondary.background.color") + ";";
			sheetData += "color: " + GetColorAsString("detail.actionbutton.secondary.text.color") + ";";
			if (GetInteger("detail.actionbutton.secondary.border.width") > 0)
			{
				sheetData += $"border-width: {GetInteger("detail.actionbutton.secondary.border.width")};";
				sheetData += "border-color: " + GetColorAsString("detail.actionbutton.secondary.border.color") + ";";
			}
			sheetData += "} ";

			sheetData += "^Button.Danger {";
			sheetData += "background-color: " + GetColorAsString("detail.actionbutton.danger.background.color") + ";";
			sheetData += "color: " + GetColorAsString("detail.actionbutton.danger.text.color") + ";";
			if (GetInteger("detail.actionbutton.danger.border.width") > 0)
			{
				sheetData += $"border-width: {GetInteger("detail.actionbutton.danger.border.width")};";
				sheetData += "border-color: " + GetColorAsString("detail.actionbutton.danger.border.color") + ";";
			}
			sheetData += "} ";

			// Section Field
			sheetData += "^Label.SectionField {";
			sheetData += "color: " + GetColorAsString("detail.section.field.text.color") + ";";
			sheetData += "font-family: " + GetString("detail.section.field.font.family") + ";";
			sheetData += "font-size: " + GetFloat("detail.section.field.font.size").ToString(CultureInfo.InvariantCulture) + ";";
			// Line height is optional: a missing value reads as 0 and is skipped.
			if (GetFloat("detail.section.field.text.lineHeight") > 0)
				sheetData += "line-height: " + GetFloat("detail.section.field.text.lineHeight").ToString(CultureInfo.InvariantCulture) + ";";
			if (GetFontAttributes("detail.section.field.font.attributes") == FontAttributes.Bold)
			{
				sheetData += "font-style: bold;";
			}
			sheetData += "} ";

			// Section Title
			sheetData += "^Label.SectionTitle {";
			sheetData += "color: " + GetColorAsString("detail.section.title.text.color") + ";";
			sheetData += "font-family: " + GetString("detail.section.title.font.family") + ";";
			sheetData += "font-size: " + GetFloat("detail.section.title.font.size").ToString(CultureInfo.InvariantCulture) + ";";
			if (GetFontAttributes("detail.section.title.font.attributes") == FontAttributes.Bold)
			{
				sheetData += "font-style: bold;";
			}
			sheetData += "} ";

			// Section Label
			sheetData += "^Label.SectionLabel{";
			sheetData += "color: " + GetColorAsString("detail.section.label.text.color") + ";";
			sheetData += "font-family: " + GetString("detail.section.label.font.family") + ";";
			sheetData += "font-size: " + GetFloat("detail.section.label.font.size").ToString(CultureInfo.InvariantCulture) + ";";
			if (GetFontAttributes("detail.section.label.font.attributes") == FontAttributes.Bold)
			{
				sheetData += "font-style: bold;";
			}
			if (GetString("detail.section.label.text.case") == "upper")
			{
				sheetData += "text-transform: uppercase;";
			}
			else if (GetString("detail.section.label.text.case") == "lower")
			{
				sheetData += "text-transform: lowercase;";
			}
			sheetData += "} ";

			// Subscriptions View
			// Text Title->Text Section
			sheetData += ".SubscriptionsView ^Label {";
			// Descendant selector: it styles only labels inside an element with the
			// SubscriptionsView class, and the next rule overrides size and color for headings
			// there.
			sheetData += "font-size: " + GetFloat("subscription.text.font.size").ToString(CultureInfo.InvariantCulture) + ";";
			sheetData += "color: " + GetColorAsString("detail.section.field.text.color") + ";";
			sheetData += "} ";
			// Section Header->Section Title
			sheetData += ".SubscriptionsView ^Label.Heading {";
			sheetData += "font-size: " + GetFloat("subscription.heading.font.size").ToString(CultureInfo.InvariantCulture) + ";";
			sheetData += "color: " + GetColorAsString("detail.title.text.color") + ";";
			sheetData += "} ";

			// Type "Badge"
			sheetData += "^Label.Badge {";
			sheetData += "background-color: " + GetColorAsString("detail.actionbutton.background.color") + ";";
			sheetData += "color: " + GetColorAsString("detail.actionbutton.text.color") + ";";
			sheetData += "font-family: " + GetString("detail.actionbutton.font.family") + ";";
			sheetData += "} ";

			// Type LinkColor
			sheetData += "^Label.LinkColor {";
			sheetData += "color: " + GetColorAsString("text.link.color") + ";";
			sheetData += "} ";

			// Background colors

			sheetData += ".PrimaryBackgroundColor {";
			sheetData += "background-color: " + GetColorAsString("detail.background.primary.color") + ";";
			sheetData += "} ";

			sheetData += ".SecondaryBackgroundColor {";
			sheetData += "background-color: " + GetColorAsString("detail.background.secondary.color") + ";";
			sheetData += "} ";

			sheetData += "^Label.SecondaryTextColor {";
			sheetData += "color: " + GetColorAsString("detail.background.secondary.color") + ";";
			sheetData += "} ";

			// Syntax problems in the built text surface here, when StyleSheet parses it.
			return StyleSheet.FromReader(new StringReader(sheetData));
		}

		public string GetColorAsString(string id)
		{
			// A value shorter than seven characters, such as "#FFF" or an empty string, counts as
			// missing and is replaced by the system value. The system value is returned as it is,
			// or as an empty string when absent.
			var result = CurrentThemeModel.GetColor(id);
			var useSecondary = true;
			if (useSecondary && (result == null || result.Length < 7))
			{
				result = SystemThemeModel.GetColor(id);
			}
			if (result == null)
			{
				return "";
			}
			return result;
		}

		/// <summary>
		/// Tries every id in the current theme, then every id in the system theme, and stops at the
		/// first value at least seven characters long. Example: ids ("a","b") with current a="#FFF"
		/// and system b="#112233" gives #112233. If nothing qualifies, the last value looked up,
		/// which is the system theme's last id, is still used: null gives Transparent, and a short
		/// value goes to FromHex.
		/// </summary>
		public Color GetColor(params string[] ids)
		{
			string color = null;

			if (ids.Count() > 0)
			{
				var themeModels = new List<ThemeModel>();
				themeModels.Add(CurrentThemeModel);
				themeModels.Add(SystemThemeModel);

				foreach (var themeModel in themeModels)
				{
					foreach (var id in ids)
					{
						color = themeModel.GetColor(id);
						if (color != null && color.Length >= 7)
							break;
					}
					if (color != null && color.Length >= 7)
						break;
				}
			}

			color = color ?? "";

			if (string.IsNullOrEmpty(color))
				return Color.Transparent;

			return Color.FromHex(color);
		}

		public string GetIcon(string id)
		{
			// Falls back on null or empty, and may still return null when the system theme lacks
			// the icon too.
			var result = CurrentThemeModel.GetIcon(id);
			var useSecondary = true;
			if (useSecondary && (result == null || result.Length == 0))
			{
				result = SystemThemeModel.GetIcon(id);
			}
			return result;
		}

		public string GetPicture(string id)
		{
			var useSecondary = true;
			var fromSecondary = false;
			var theme = CurrentThemeModel;
			// Only null falls back to the system theme. An empty value from the current theme
			// returns an empty string.
			var result = theme.GetPicture(id);
			if (useSecondary && result == null)
			{
				fromSecondary = true;
				theme = SystemThemeModel;
				result =
					theme.GetPicture(id);
			}
			if (result == null || result.Length == 0)
				return "";
			// "none" or "null" disable the picture and return null. A missing picture or missing
			// file returns an empty string instead.
			if (result == "none" || result == "null")
				return null;
			// The file name is resolved in the folder of whichever theme supplied it.
			var path = System.IO.Path.Combine(fromSecondary ? SystemThemeFolder : CurrentThemeFolder, result);
			if (FileManager.FileExists(path))
				return path;
			return "";
		}

		/// <summary>
		/// Checks the current theme folder, then the system folder, and returns null rather than
		/// empty when neither has the file.
		/// </summary>
		public string GetPictureFromRelativePath(string relativePath)
		{
			var useSecondary = true;
			var path = System.IO.Path.Combine(CurrentThemeFolder, relativePath);
			if (FileManager.FileExists(path))
			{
				return path;
			}
			if (useSecondary)
			{
				path = System.IO.Path.Combine(SystemThemeFolder, relativePath);
				if (FileManager.FileExists(path))
				{
					return path;
				}
			}
			return null;
		}

		public int GetInteger(string id, bool useSecondary = true)
		{
			var result = CurrentThemeModel.GetInteger(id);
			// Passing false for useSecondary skips the system theme. An absent value becomes 0,
			// which looks the same as an explicit 0.
			if (useSecondary && result == null)
				result = SystemThemeModel.GetInteger(id);

			if (result == null) {
				return 0;
			}
			return result.Value;
		}

		public double GetFloat(string id, bool useSecondary = true)
		{
			// Same fallback rule as GetInteger, with 0 for an absent value.
			var result = CurrentThemeModel.GetFloat(id);
			if (useSecondary && result == null)
				result = SystemThemeModel.GetFloat(id);

			if (result == null) {
				return 0;
			}
			return result.Value;
		}

		public string GetString(string id, bool useSecondary = true)
		{
			var result = CurrentThemeModel.GetString(id);
			// Falls back on null or empty, but the result can still be null, which string
			// concatenation in the style sheet writes as nothing.
			if (useSecondary && (result == null || result.Length == 0))
			{
				result = SystemThemeModel.GetString(id);
			}
			return result;
		}

		public FontAttributes GetFontAttributes(string id)
		{
			var value = GetString(id);
			// Matching is exact and case-sensitive; any other value, including null, gives None.
			switch (value)
			{
				case "bold":
					return FontAttributes.Bold;
				case "italic":
					return FontAttributes.Italic;
				default:
					return FontAttributes.None;
			}
		}
	}
}
