// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.DataClasses
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Writes objects as text: a line of property names, then a line per object, values separated by '|'
    /// (invariant culture; a value must not hold '|' or a line break). Public read/write properties only.
    /// </summary>
    public class PipeSerializer<T> where T : new()
    {
        private readonly PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite).ToArray();

        public string SerializeToPipes(List<T> items)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(string.Join("|", this.properties.Select(p => p.Name)));
            foreach (T item in items)
            {
                text.AppendLine(string.Join("|", this.properties.Select(p => Convert.ToString(p.GetValue(item, null), CultureInfo.InvariantCulture))));
            }

            return text.ToString();
        }

        /// <summary>
        /// Reads what SerializeToPipes wrote; null when the text has no header line.
        /// </summary>
        public IEnumerable<T> DeserializeFromPipes(string text)
        {
            string[] lines = (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                return null;
            }

            PropertyInfo[] columns = lines[0].Split('|').Select(name => this.properties.First(p => p.Name == name)).ToArray();
            List<T> items = new List<T>();
            foreach (string line in lines.Skip(1))
            {
                string[] values = line.Split('|');
                T item = new T();
                for (int i = 0; i < columns.Length; i++)
                {
                    columns[i].SetValue(item, Convert.ChangeType(values[i], columns[i].PropertyType, CultureInfo.InvariantCulture), null);
                }

                items.Add(item);
            }

            return items;
        }
    }
}
