/*
 * Each item is serialized by Json.NET into a JObject and flattened by AddValues into a
 * column-to-text dictionary, which then fills one new row. Columns are created as they are first
 * met, so the table's columns are the union over all items. Arrays are never kept.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace RecordImporter
{
    /// <summary>
    /// Turns a list of objects into a table of text columns, one row per object. Nested objects
    /// become dotted columns (addresses.physical.city) when asked for; otherwise only top-level
    /// values are kept.
    /// </summary>
    public class DataTableConverter
    {
        private bool _blnNested;

        public DataTableConverter(bool nested)
        {
            _blnNested = nested;
        }

        public DataTable Convert<T>(IEnumerable<T> items)
        {
            DataTable table = new DataTable();
            foreach (T item in items)
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                AddValues(JObject.FromObject(item), "", values);
                foreach (string strColumn in values.Keys)
                {
                    // Columns are added lazily. A column first seen on the third item leaves the
                    // first two rows holding DBNull in it.
                    if (!table.Columns.Contains(strColumn))
                    {
                        table.Columns.Add(strColumn, typeof(string));
                    }
                }
                DataRow row = table.NewRow();
                foreach (KeyValuePair<string, object> value in values)
                {
                    row[value.Key] = value.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        private void AddValues(JObject item, string prefix, Dictionary<string, object> values)
        {
            foreach (JProperty property in item.Properties())
            {
                // With nesting off, a child object matches neither branch and is dropped. An array
                // is dropped either way.
                if (property.Value is JObject child && _blnNested)
                {
                    // The prefix grows one name per level. For example, addresses → physical →
                    // city gives the key "addresses.physical.city".
                    AddValues(child, prefix + property.Name + ".", values);
                }
                else if (property.Value is JValue value)
                {
                    // JSON null is stored as DBNull rather than as text. Any other scalar is
                    // stored as its text, e.g. the number 3 becomes "3".
                    values[prefix + property.Name] = value.Value == null ? (object)DBNull.Value : value.ToString();
                }
            }
        }
    }
}
