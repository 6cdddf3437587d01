using System;
using System.Net;
using System.Text;

namespace ValroVan
{
    /// <summary>
    /// What the shelf page's preprocessed Razor templates derive from: Execute writes the markup
    /// through WriteLiteral, Write and WriteAttribute, and GenerateString returns what it wrote.
    /// </summary>
    public abstract class ShelfPageContentViewRazorBaseBase
    {
        StringBuilder output = new StringBuilder();

        public abstract void Execute();

        public string GenerateString()
        {
            output = new StringBuilder();
            Execute();
            return output.ToString();
        }

        public void WriteLiteral(string text)
        {
            output.Append(text);
        }

        /// <summary>
        /// Writes the value HTML-encoded; null writes nothing.
        /// </summary>
        public void Write(object value)
        {
            if (value == null) return;
            output.Append(WebUtility.HtmlEncode(value.ToString()));
        }

        /// <summary>
        /// Writes the prefix, then each value after its leading text (literal values as they are,
        /// the others HTML-encoded, null values left out with their leading text), then the suffix.
        /// </summary>
        public void WriteAttribute(string name, string prefix, string suffix, params Tuple<string, object, bool>[] values)
        {
            WriteLiteral(prefix);
            foreach (var value in values)
            {
                if (value.Item2 == null) continue;

                WriteLiteral(value.Item1);
                if (value.Item3)
                    WriteLiteral(value.Item2.ToString());
                else
                    Write(value.Item2);
            }
            WriteLiteral(suffix);
        }
    }

    // The bases the existing templates name are this one under their own names.
    public abstract class ShelfPageContentViewRazorSectionItemsScrollableContainerBase : ShelfPageContentViewRazorBaseBase { }
    public abstract class ShelfPageContentViewRazorSectionPagesContainerBase : ShelfPageContentViewRazorBaseBase { }
    public abstract class ShelfPageContentViewRazorSectionCardsContainerBase : ShelfPageContentViewRazorBaseBase { }
}
