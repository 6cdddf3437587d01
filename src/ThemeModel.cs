using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace ValroVan
{
	/// <summary>
	/// The values of one theme, read from its theme.xml. Each getter answers null when the theme
	/// lacks the id, so ThemeManager falls back to the system theme.
	/// </summary>
	[XmlRoot("theme")]
	public class ThemeModel
	{
		public class Entry
		{
			[XmlAttribute("id")]
			public string Id { get; set; }

			[XmlText]
			public string Value { get; set; }
		}

		[XmlElement("color")]
		public List<Entry> Colors { get; set; } = new List<Entry>();

		[XmlElement("icon")]
		public List<Entry> Icons { get; set; } = new List<Entry>();

		[XmlElement("picture")]
		public List<Entry> Pictures { get; set; } = new List<Entry>();

		[XmlElement("string")]
		public List<Entry> Strings { get; set; } = new List<Entry>();

		[XmlElement("integer")]
		public List<Entry> Integers { get; set; } = new List<Entry>();

		[XmlElement("float")]
		public List<Entry> Floats { get; set; } = new List<Entry>();

		static string Find(List<Entry> entries, string id)
		{
			return entries.LastOrDefault(e => e.Id == id)?.Value;
		}

		public string GetColor(string id)
		{
			return Find(Colors, id);
		}

		public string GetIcon(string id)
		{
			return Find(Icons, id);
		}

		public string GetPicture(string id)
		{
			return Find(Pictures, id);
		}

		public string GetString(string id)
		{
			return Find(Strings, id);
		}

		public int? GetInteger(string id)
		{
			var value = Find(Integers, id);
			if (value == null)
				return null;
			return int.Parse(value, CultureInfo.InvariantCulture);
		}

		public double? GetFloat(string id)
		{
			var value = Find(Floats, id);
			if (value == null)
				return null;
			return double.Parse(value, CultureInfo.InvariantCulture);
		}
	}
}
