using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// Reads the rows of a simulation table. The first line names properties of T (any case), separated by commas;
    /// each further line is one item with its cells in that order. The last cell takes the rest of the line, so a
    /// trailing comment may hold commas; an empty cell leaves the property as it is. Numbers may be written in hex
    /// with 0x, enums by name.
    /// </summary>
    public static class TableReader<T> where T : new()
    {
        public static List<T> ReadItems(string tableText)
        {
            List<string> lines = tableText.Split(new[] { '\r', '\n' }).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            List<T> items = new List<T>();
            if (lines.Count == 0)
            {
                return items;
            }

            PropertyInfo[] columns = lines[0].Split(',').Select(name => FindProperty(name.Trim())).ToArray();
            foreach (string line in lines.Skip(1))
            {
                T item = new T();
                string[] cells = line.Split(new[] { ',' }, columns.Length);
                for (int i = 0; i < cells.Length; i++)
                {
                    string cell = cells[i].Trim();
                    if (cell.Length > 0)
                    {
                        columns[i].SetValue(item, Parse(cell, columns[i].PropertyType), null);
                    }
                }

                items.Add(item);
            }

            return items;
        }

        private static PropertyInfo FindProperty(string name)
        {
            PropertyInfo property = typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                throw new InvalidDataException(string.Format("{0} has no settable column {1}", typeof(T).Name, name));
            }

            return property;
        }

        private static object Parse(string cell, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, cell, true);
            }

            if (type != typeof(string) && cell.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ChangeType(Convert.ToUInt64(cell.Substring(2), 16), type, CultureInfo.InvariantCulture);
            }

            return Convert.ChangeType(cell, type, CultureInfo.InvariantCulture);
        }
    }
}
