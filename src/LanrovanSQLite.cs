/*
 * Maps SQLite tables for a catalog of publishers, magazines, issues and categories onto classes
 * that sqlite-net reads and writes. Column names come from Column attributes or, where those are
 * absent, from the property names. SQLiteNetExtensions relationship attributes link the rows: a
 * publisher owns magazines, a magazine owns issues, and an issue owns its name-value properties
 * and reader settings. A category owns its subcategories through its parent column. These lists
 * are filled only when rows are loaded through the extension library's child-loading calls; plain
 * queries leave them unset.
 */
using SQLite;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;

namespace ValroVan
{
    #region Category classes

    /// <summary>
    /// Represents a category localisation
    /// </summary>
    [Table("category_localization")]
    public class LanrovanSQLiteCatalogLocalization
    {
        /// <summary>
        /// Represents the category identifier.
        /// </summary>
        /// <value>The category identifier.</value>
        [PrimaryKey, Column("category_id")]
        public int CategoryId { get; set; }
        /// <summary>
        /// Represents the language identifier.
        /// </summary>
        /// <value>The language.</value>
        [PrimaryKey, Column("language")]
        public string Language { get; set; }
        /// <summary>
        /// Represents the category item value.
        /// </summary>
        /// <value>The item.</value>
        [Column("item")]
        public string Item
        {
            get
            {
                // Stored text holds two-character backslash-n sequences, and the getter turns each
                // one into a real newline, so "A\\nB" reads as two lines; a null stays null.
                return mItem?.Replace("\\n", "\n");
            }
            set
            {
                mItem = value;
            }
        }
        /// <summary>
        /// Holds the raw column text; the setter stores values unchanged.
        /// </summary>
        string mItem;
    }

    /// <summary>
    /// Represents a category
    /// </summary>
    [Table("category")]
    public class LanrovanSQLiteCategory
    {
        [PrimaryKey, Column("id")]
        public int Id { get; set; }

        /// <summary>
        /// Points at another row of the same table, which makes categories a tree.
        /// </summary>
        [ForeignKey(typeof(LanrovanSQLiteCategory)), Column("parent")]
        public int Parent { get; set; }


        [Column("item")]
        public string Item { get; set; }


        [Column("type")]
        public string Type { get; set; }


        [Column("position")]
        public int Position { get; set; }

        /// <summary>
        /// Collects the categories whose Parent equals this Id.
        /// </summary>
        [OneToMany("Parent")]
        public List<LanrovanSQLiteCategory> Subcategories { get; set; }
    }

    #endregion

    #region Issue classes

    /// <summary>
    /// Represents an issue
    /// </summary>
    [Table("issue")]
    public class LanrovanSQLiteIssue
    {
        [PrimaryKey, Column("id")]
        public int Id { get; set; }

        [Column("issue_code")]
        public string Code { get; set; }

        /// <summary>
        /// Links the issue to its magazine; the magazine's Issues list is filled through this key.
        /// </summary>
        [ForeignKey(typeof(LanrovanSQLiteMagazine)), Column("magazine_id")]
        public int MagazineId { get; set; }

        [Column("year")]
        public string Year { get; set; }

        [Column("number")]
        public string Number { get; set; }

        [Column("label")]
        public string Label { get; set; }

        [Column("teaser")]
        public string Teaser { get; set; }

        [Column("sku")]
        public string Sku { get; set; }

        [Column("language")]
        public string Language { get; set; }

        [Column("published")]
        public bool Published { get; set; }


        [Column("test")]
        public bool Test { get; set; }

        [Column("free")]
        public string Free { get; set; }

        [Column("release_date")]
        public string ReleaseDate { get; set; }

        [Column("release_id")]
        public int ReleaseId { get; set; }

        [Column("release_rank")]
        public int ReleaseRank { get; set; }

        [Column("summary")]
        public bool Summary { get; set; }

        [Column("preview")]
        public bool Preview { get; set; }

        [Column("latest_export")]
        public string LatestExport { get; set; }

        /// <summary>
        /// With no key named, the library finds the foreign key on the property class that points
        /// back to issue, here IssueId.
        /// </summary>
        [OneToMany]
        public List<LanrovanSQLiteIssueProperties> Properties { get; set; }

        [OneToMany]
        public List<LanrovanSQLiteIssueReaderProperties> ReaderProperties { get; set; }
    }

    /// <summary>
    /// Represents an issue property
    /// </summary>
    [Table("issue_properties")]
    public class LanrovanSQLiteIssueProperties
    {
        /// <summary>
        /// Marked as key together with Name, so each row reads as one name-value pair attached to a
        /// single issue.
        /// </summary>
        [ForeignKey(typeof(LanrovanSQLiteIssue)), PrimaryKey, Column("issue_id")]
        public int IssueId { get; set; }


        [PrimaryKey, Column("name")]
        public string Name { get; set; }


        [Column("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Represents the reader properties for an issue
    /// </summary>
    [Table("category_reader_properties")]
    public class LanrovanSQLiteIssueReaderProperties
    {
        [ForeignKey(typeof(LanrovanSQLiteIssue)), PrimaryKey]
        public int IssueId { get; set; }
        /// <summary>
        /// These properties carry no Column attribute, so their column names equal the property
        /// names.
        /// </summary>
        public int HDirection { get; set; }
        public int VDirection { get; set; }
        public int PortraitPages { get; set; }
        public int LandscapePages { get; set; }
    }

    #endregion

    #region Magazine classes

    /// <summary>
    /// Represents a publisher in the database
    /// </summary>
    [Table("publisher")]
    public class LanrovanSQLitePublisher
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; }
        [OneToMany]
        public List<LanrovanSQLiteMagazine> Magazines { get; set; }
    }

    /// <summary>
    /// Represents a magazine
    /// </summary>
    [Table("magazine")]
    public class LanrovanSQLiteMagazine
    {
        [PrimaryKey]
        public int Id { get; set; }
        /// <summary>
        /// Ties the magazine to a publisher and backs both the Publisher reference and the
        /// publisher's Magazines list.
        /// </summary>
        [ForeignKey(typeof(LanrovanSQLitePublisher))]
        public int PublisherId { get; set; }
        public string Name { get; set; }
        public string DefaultLanguage { get; set; }
        public string ReleasePeriod { get; set; }
        public string SharingUrl { get; set; }
        public string Host { get; set; }
        [OneToMany]
        public List<LanrovanSQLiteIssue> Issues { get; set; }
        /// <summary>
        /// Filled, when loaded with children, from the publisher row whose Id matches PublisherId.
        /// </summary>
        [ManyToOne]
        public LanrovanSQLitePublisher Publisher { get; set; }
    }

    #endregion
}
