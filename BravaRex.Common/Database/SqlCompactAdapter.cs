using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using Mono.Data.Sqlite;

namespace BravaRex.Common.Database
{
    /// <summary>
    /// Maps the public read/write properties of plain objects to the columns of tables in one database file
    /// (SQLite here), creating the file and the tables on demand.
    /// </summary>
    public sealed class SqlCompactAdapter : IDisposable
    {
        static readonly Dictionary<Type, string> ColumnTypes = new Dictionary<Type, string>
        {
            { typeof(string), "TEXT" }, { typeof(Guid), "TEXT" }, { typeof(DateTime), "TEXT" }, { typeof(decimal), "TEXT" },
            { typeof(int), "INTEGER" }, { typeof(uint), "INTEGER" }, { typeof(bool), "INTEGER" },
        };

        readonly SqliteConnection connection;
        readonly HashSet<string> knownTables = new HashSet<string>();

        /// <summary>
        /// Opens (creating if needed) the database file. The flag's meaning is not visible from the callers; it changes nothing here.
        /// </summary>
        public SqlCompactAdapter(string databasePath, bool flag)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(databasePath));
            Directory.CreateDirectory(folder);
            this.connection = new SqliteConnection("Data Source=" + databasePath);
            this.connection.Open();
        }

        public void Dispose()
        {
            this.connection.Dispose();
        }

        public void ClearTable<T>(string table)
        {
            this.Execute<T>(table, "DELETE FROM " + Quote(table));
        }

        public void Insert<T>(T item, string table)
        {
            this.Insert<T>(new[] { item }, table);
        }

        public void Insert<T>(IEnumerable<T> items, string table)
        {
            var properties = Properties<T>();
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Quote(table), string.Join(", ", properties.Select(p => Quote(p.Name))), string.Join(", ", properties.Select((p, i) => "@p" + i)));
            this.InTransaction<T>(table, items, item => properties.Select(p => p.GetValue(item, null)).ToArray(), sql);
        }

        public List<T> Retrieve<T>(string table) where T : new()
        {
            return this.Select<T>(table, new string[0]);
        }

        /// <summary>
        /// Rows whose named columns equal the given values (all of them).
        /// </summary>
        public List<T> Select<T>(string table, string[] columnNames, params object[] values) where T : new()
        {
            var result = new List<T>();
            using (SqliteCommand command = this.Command<T>(table, "SELECT * FROM " + Quote(table) + Where(columnNames, 0), values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                var properties = Properties<T>();
                while (reader.Read())
                {
                    T item = new T();
                    foreach (PropertyInfo property in properties)
                    {
                        property.SetValue(item, FromDb(reader[property.Name], property.PropertyType), null);
                    }

                    result.Add(item);
                }
            }

            return result;
        }

        public void Delete<T>(string table, string column, object value)
        {
            this.Execute<T>(table, "DELETE FROM " + Quote(table) + Where(new[] { column }, 0), value);
        }

        /// <summary>
        /// Writes every column of each item to the rows whose key column equals the item's key property.
        /// </summary>
        public void Update<T>(IEnumerable<T> items, string table, string keyColumn)
        {
            var properties = Properties<T>();
            PropertyInfo key = properties.Single(p => p.Name == keyColumn);
            string sql = "UPDATE " + Quote(table) + " SET " + string.Join(", ", properties.Select((p, i) => Quote(p.Name) + " = @p" + i)) + Where(new[] { keyColumn }, properties.Length);
            this.InTransaction<T>(table, items, item => properties.Select(p => p.GetValue(item, null)).Concat(new[] { key.GetValue(item, null) }).ToArray(), sql);
        }

        static PropertyInfo[] Properties<T>()
        {
            return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && ColumnTypes.ContainsKey(p.PropertyType))
                            .ToArray();
        }

        static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        static string Where(string[] columns, int firstParameter)
        {
            return columns.Length == 0 ? string.Empty : " WHERE " + string.Join(" AND ", columns.Select((c, i) => Quote(c) + " = @p" + (firstParameter + i)));
        }

        static object ToDb(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }

            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }

            if (value is Guid || value is decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            return value is string ? value : (object)Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        static object FromDb(object value, Type type)
        {
            if (value is DBNull)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            if (type == typeof(Guid))
            {
                return Guid.Parse((string)value);
            }

            if (type == typeof(DateTime))
            {
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        void InTransaction<T>(string table, IEnumerable<T> items, Func<T, object[]> values, string sql)
        {
            this.EnsureTable<T>(table);
            using (SqliteTransaction transaction = this.connection.BeginTransaction())
            {
                foreach (T item in items)
                {
                    using (SqliteCommand command = this.Command<T>(table, sql, values(item)))
                    {
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        void Execute<T>(string table, string sql, params object[] values)
        {
            using (SqliteCommand command = this.Command<T>(table, sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        SqliteCommand Command<T>(string table, string sql, object[] values)
        {
            this.EnsureTable<T>(table);
            var command = new SqliteCommand(sql, this.connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, ToDb(values[i]));
            }

            return command;
        }

        void EnsureTable<T>(string table)
        {
            if (this.knownTables.Add(table))
            {
                string columns = string.Join(", ", Properties<T>().Select(p => Quote(p.Name) + " " + ColumnTypes[p.PropertyType]));
                using (var command = new SqliteCommand("CREATE TABLE IF NOT EXISTS " + Quote(table) + " (" + columns + ")", this.connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
