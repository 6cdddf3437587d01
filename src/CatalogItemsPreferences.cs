/*
 * Stores per-item string preferences in a SQLite table with one row per sku and key, using one
 * database file per name under the preferences folder. The constructor opens or creates the file.
 * Only when the file was new, it builds the table with a unique (sku, key) index and copies any
 * JSON blob stored under the same name in the key-value preferences into rows through SetString.
 * Reads and writes then go through GetString and SetString. The two removal methods blank matching
 * values instead of deleting rows, so GetString returns "" for blanked and missing entries alike.
 */
using System.Linq;
using SQLite;
using System.Collections.Generic;
using Xamarin.Forms;
using Newtonsoft.Json;
using System;
using System.IO;

namespace ValroVan
{
    #region CatalogItemsPreferencesManager

    /// <summary>
    /// <para>Object that manages preferences of items using sqlite.</para>
    /// </summary>
    public class CatalogItemsPreferences
    {
        private SQLiteConnection db;
        private string dbName;

        public CatalogItemsPreferences(string dbName)
        {
            this.dbName = dbName;
            var dbPath = System.IO.Path.Combine(FileManager.PreferencesFolder, dbName + ".sqlite");
            // The existence check has to run before the connection is opened, because the Create
            // flag makes the file, and after that a new database could not be told apart from an
            // existing one.
            bool createTable = !FileManager.FileExists(dbPath);
            db = new SQLiteConnection(dbPath,
                                      SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create,
                                      true);
            if (db == null)
                throw new System.Exception("error connecting to " + dbPath);
            
            if (createTable)
            {
                db.CreateTable<PreferencesTable>();
                // The unique index allows at most one row per sku and key pair, and SetString
                // keeps to it by updating a found row instead of inserting a second one.
                db.Execute("CREATE UNIQUE INDEX \"sku_key\" " +
                           "ON \"preferences\" (\"sku\",\"key\");");

                //convert old preferences style to new
                var jsonString = PreferencesManager.GetString(dbName);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    Dictionary<string, Dictionary<string,string>> values;
                    try
                    {
                        // The expected shape maps sku to (key to value). For example
                        // {"A1":{"color":"red","restorable":"1"}} yields the single row (A1,
                        // color, red), since "restorable" entries are skipped below. If parsing
                        // fails, the constructor returns here and the old JSON entry stays in
                        // place.
                        values = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(jsonString);
                    }
                    catch (Exception) { return; }
                    foreach (var itemPreferences in values)
                    {
                        var sku = itemPreferences.Key;
                        foreach (var preference in itemPreferences.Value)
                        {
                            if (preference.Key?.Equals("restorable") == true)
                                continue;
                            SetString(sku, preference.Key, preference.Value);
                        }
                    }
                    // The old entry is removed only after every value has been copied into the
                    // table.
                    PreferencesManager.RemoveKey(dbName);
                }
            }
        }

        public string GetString(string itemId, string key)
        {
            // Empty ids or keys never reach the database and read as "".
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(key))
                return "";
            var preferenceItem = db.Table<PreferencesTable>().FirstOrDefault(r => itemId.Equals(r.Sku) && key.Equals(r.Key));
            return preferenceItem?.Value ?? "";
        }

        public void SetString(string itemId, string key, string value)
        {
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(key))
                return;
            if (value == null)
                value = "";
            // A null value is stored as "". An existing row is overwritten even with "", but a
            // missing row is inserted only for a non-empty value, so blank values never create
            // rows.
            var preferenceItem = db.Table<PreferencesTable>().FirstOrDefault(r => itemId.Equals(r.Sku) && key.Equals(r.Key));
            if (preferenceItem != null)
            {
                preferenceItem.Value = value;
                db.Update(preferenceItem);
            }
            else
            {
                if(!string.IsNullOrEmpty(value))
                db.Insert(new PreferencesTable()
                {
                    Sku = itemId,
                    Key = key,
                    Value = value
                });
            }
        }

        public void RemoveKeys(string keyToRemove)
        {
            if (string.IsNullOrEmpty(keyToRemove))
                return;
            // Every row with this key, across all skus, keeps its row but gets an empty value.
            foreach (var preferenceItem in db.Table<PreferencesTable>().Where(r => keyToRemove.Equals(r.Key)))
            {
                preferenceItem.Value = "";
                db.Update(preferenceItem);
            }
        }

        public void RemoveSku(string skuToRemove)
        {
            if (string.IsNullOrEmpty(skuToRemove))
                return;
            // Every row of this sku, whatever its key, keeps its row but gets an empty value.
            foreach (var preferenceItem in db.Table<PreferencesTable>().Where(r => skuToRemove.Equals(r.Sku)))
            {
                preferenceItem.Value = "";
                db.Update(preferenceItem);
            }
        }

        [Table("preferences")]
        private class PreferencesTable
        {
            /// <summary>
            /// Left null on insert so SQLite assigns the id through AutoIncrement.
            /// </summary>
            [AutoIncrement, PrimaryKey, Column("id")]
            public int? Id { get; set; }

            [NotNull, Column("sku")]
            public string Sku { get; set; }

            [NotNull, Column("key")]
            public string Key { get; set; }

            [NotNull, Column("value")]
            public string Value { get; set; }
        }
    }
    #endregion
}
