/*
 * Maps one row of the SQLite PAGE table, with the page index as primary key and that page's
 * indexed text.
 */
using SQLite;

namespace ValroVan
{
	[Table("PAGE")]
	public class XPUBPageIndexedText
	{
		[PrimaryKey, Column("pageIndex")]
		public int PageNumber { get; set; }

		[Column("indexedText")]
		public string IndexedText { get; set; }

		public XPUBPageIndexedText()
		{
		}
	}
}
