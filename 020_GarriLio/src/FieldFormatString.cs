/*
 * Collects, in a static registry, which grid field names use which format code, and reports them
 * as a map from format to a comma-joined field list. Add is the entry point: it creates a
 * FieldFormatString per format or appends to the existing one. Formats listed in FormatAligRights
 * also register the field under HR and I0. Entries stay until Clear.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarriLio
{
    public class FieldFormatString
    {
        public static void Add(string field, string format)
        {
            // The recursion stops after one level because HR and I0 are not in FormatAligRights.
            // Example: Add("tien", "N0") lists tien under HR, I0 and N0.
            if (FormatAligRights.Contains(format))
            {
                FieldFormatString.Add(field, "HR");
                FieldFormatString.Add(field, "I0");
            }

            // An existing format gains the field only if it is not already listed.
            if (Formats.Any(x => x.Key == format))
                Formats[format].AddField(field);
            else
                Formats.Add(format, new FieldFormatString(field, format));
        }

        public static Dictionary<string, string> GetAll()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            foreach (var item in Formats)
            {
                // Example result: {"N0": "tien,thue"}.
                values.Add(item.Key, item.Value.GetAllField());
            }

            return values;
        }

        public static void Clear()
        {
            Formats.Clear();
        }

        #region private

        /// <summary>
        /// Field names for this instance's format, in the order they were added.
        /// </summary>
        List<string> Fields = new List<string>();

        static Dictionary<string, FieldFormatString> Formats = new Dictionary<string, FieldFormatString>();

        static string[] FormatAligRights = { "Q", "Q1", "R", "P0", "P1", "N0", "N1" };

        #endregion

        public string Format = "";

        public FieldFormatString(string field, string format)
        {
            Fields.Add(field);
            Format = format;
        }

        public FieldFormatString(string[] fields, string format)
        {
            Fields.AddRange(fields);
            Format = format;
        }

        void AddField(string field)
        {
            if (Fields.Any(a => a == field)) return;

            Fields.Add(field);
        }

        public bool Contains(string field)
        {
            return Fields.Any(x => x == field);
        }

        public string GetAllField()
        {
            return string.Join(",", Fields.ToArray());
        }
    }
}
