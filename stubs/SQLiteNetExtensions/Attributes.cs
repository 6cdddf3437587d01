// Stand-in for SQLiteNetExtensions.Attributes: relationship attributes that sqlite-net skips, and an indexed foreign key column.
using System;
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    /// <summary>
    /// Marks the column that holds a related row's key; sqlite-net indexes it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : IndexedAttribute
    {
        public ForeignKeyAttribute(Type foreignType)
        {
        }
    }

    /// <summary>
    /// The relationship attributes mark properties filled from related rows, so sqlite-net maps no
    /// column for them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OneToManyAttribute : IgnoreAttribute
    {
        public OneToManyAttribute(string inverseForeignKey = null)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ManyToOneAttribute : IgnoreAttribute
    {
    }
}
