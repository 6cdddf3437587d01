/*
 * Value converters for Xamarin.Forms bindings, plus JSON converters for the remote catalog. The
 * two thickness converters turn one number into a horizontal Thickness, either as given or
 * negated, and read back only the left side. The other binding converters test booleans, emptiness
 * and collections, or change string case. The two JSON converters read a list of per-language
 * entries and pick one string using the language order in CatalogManager.RemoteCatalog. They
 * therefore give null until that catalog and its priority list are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    public class LeftRightThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only int, double and float are recognised; any other value, including null or a
            // decimal, gives a zero Thickness. For example, 12 gives left 12, top 0, right 12,
            // bottom 0.
            if (value is int intValue)
            {
                return new Thickness(intValue, 0, intValue, 0);
            }
            else if (value is double doubleValue)
            {
                return new Thickness(doubleValue, 0, doubleValue, 0);
            }
            else if (value is float floatValue)
            {
                return new Thickness(floatValue, 0, floatValue, 0);
            }

            return new Thickness();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Thickness tValue)
            {
                // Only Left is read back, so a Thickness whose right side differs loses that
                // value.
                return tValue.Left;
            }

            return null;
        }
    }

    public class InverseLeftRightThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int intValue)
            {
                // Same as LeftRightThicknessConverter but negated: 12 gives left -12 and right
                // -12, with top and bottom 0.
                return new Thickness(-intValue, 0, -intValue, 0);
            }
            else if (value is double doubleValue)
            {
                return new Thickness(-doubleValue, 0, -doubleValue, 0);
            }
            else if (value is float floatValue)
            {
                return new Thickness(-floatValue, 0, -floatValue, 0);
            }

            return new Thickness();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Thickness tValue)
            {
                // Negated again, so a round trip returns the original number, now as a double.
                return -tValue.Left;
            }

            return null;
        }
    }

    /// <summary>
    /// Changes the case of a string: the parameter "u" gives upper case; any other value is
    /// returned as it is.
    /// </summary>
    public class StringCaseConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // "parameter as string" gives null for a non-string, so any non-string parameter
            // leaves the value unchanged. Upper-casing follows the binding culture's rules.
            if (value is string text && parameter as string == "u")
            {
                return text.ToUpper(culture);
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        /// <summary>
        /// Returning itself lets the converter be written inline as a XAML markup extension.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    /// <summary>
    /// True when the value holds something: not null and, for a string, not empty or blank.
    /// </summary>
    public class EmptyValueToBoolConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    public class InverseBoolConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a true bool, including null or a non-bool value, gives true.
            // The same rule is used in both directions.
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    /// <summary>
    /// True when the value is a collection with at least one element.
    /// </summary>
    public class CollectionHasElementsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the first MoveNext is taken, so a lazy sequence is not fully enumerated. A
            // string counts as a collection of characters, so an empty string gives false.
            return value is System.Collections.IEnumerable collection && collection.GetEnumerator().MoveNext();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Gives TrueObject for true and FalseObject for anything else.
    /// </summary>
    public class BoolToObjectConverter<T> : IValueConverter
    {
        public T TrueObject { get; set; }
        public T FalseObject { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? TrueObject : FalseObject;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compared with Equals, so a value matching neither object converts back to false, the
            // same as FalseObject.
            return Equals(value, TrueObject);
        }
    }

    public class CatalogLocalizedStringConverter : JsonConverter
    {
        /// <summary>
        /// Shared instance; the converter keeps no state of its own.
        /// </summary>
        public static readonly CatalogLocalizedStringConverter Singleton = new CatalogLocalizedStringConverter();

        class CatalogLocalizedStringValue
        {
            [JsonProperty("translation")]
            public string Translation { get; set; }

            [JsonProperty("default")]
            public bool IsDefault { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }

        public override bool CanConvert(Type t) => t == typeof(string);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            // The JSON token must be an array of entries, each holding a translation code and a
            // value.
            var value = serializer.Deserialize<List<CatalogLocalizedStringValue>>(reader);
            // The first language in priority order that has a matching entry wins; a null
            // RemoteCatalog or priority list gives null.
            if (CatalogManager.RemoteCatalog?.LocalizationsPriority == null) return null;
            foreach (var localizationCode in CatalogManager.RemoteCatalog?.LocalizationsPriority) {
                // When several entries share a code, the first in array order wins. For example,
                // with priority [fr, en] and entries for en and fr, the fr value is returned.
                var results = value.Where(x => x.Translation == localizationCode);
                if (results.Count() > 0) {
                    return results.ElementAt(0).Value;
                }
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            // Writes the value through the serializer as it stands, without rebuilding the list of
            // entries it was read from.
            serializer.Serialize(writer, untypedValue);
        }
    }

    public class CatalogLocalizedImageConverter : JsonConverter
    {
        public static readonly CatalogLocalizedImageConverter Singleton = new CatalogLocalizedImageConverter();

        class CatalogLocalizedImageValue
        {
            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("default")]
            public bool IsDefault { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }
        }

        public override bool CanConvert(Type t) => t == typeof(string);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            // Same selection as the string converter, except entries are matched on language and
            // the url is returned.
            var value = serializer.Deserialize<List<CatalogLocalizedImageValue>>(reader);
            if (CatalogManager.RemoteCatalog?.LocalizationsPriority == null) return null;
            foreach (var localizationCode in CatalogManager.RemoteCatalog?.LocalizationsPriority) {
                var results = value.Where(x => x.Language == localizationCode);
                if (results.Count() > 0) {
                    return results.ElementAt(0).Url;
                }
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            serializer.Serialize(writer, untypedValue);
        }
    }
}
