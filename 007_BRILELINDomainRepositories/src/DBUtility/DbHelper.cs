using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BRILELIN.DBUtility
{
    /// <summary>
    /// 客户端本地 SQLite 数据库访问帮助类。默认数据库为 程序目录\DB\BRILELIN.db3（与初始化脚本一致），
    /// 可通过 DatabasePath 改为其他文件。查询结果按列名（不区分大小写）映射到实体属性。
    /// </summary>
    public static class DbHelper
    {
        private static string _databasePath;

        /// <summary>
        /// 数据库文件路径；未设置时为 程序目录\DB\BRILELIN.db3。
        /// </summary>
        public static string DatabasePath
        {
            // Setting null returns to the default file. The path is read on every call, so a
            // change applies to the next query.
            get { return _databasePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB", "BRILELIN.db3"); }
            set { _databasePath = value; }
        }

        public static string ConnectionString
        {
            // With pooling off, each call opens and fully closes its own connection, so the file
            // is released between calls.
            get { return new SQLiteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ConnectionString; }
        }

        public static int ExecuteNonQuery(string sql, SQLiteParameter[] parameters)
        {
            return Execute(sql, parameters, command => command.ExecuteNonQuery());
        }

        public static object ExecuteScalar(string sql, SQLiteParameter[] parameters)
        {
            return Execute(sql, parameters, command => command.ExecuteScalar());
        }

        public static List<T> QueryForList<T>(string sql, SQLiteParameter[] parameters)
        {
            return Execute(sql, parameters, command =>
            {
                var list = new List<T>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(Map<T>(reader));
                    }
                }
                return list;
            });
        }

        /// <summary>
        /// 简单类型（如 int 计数）取第一行第一列；实体类型取第一行；无结果时返回默认值。
        /// </summary>
        public static T QueryForObject<T>(string sql, SQLiteParameter[] parameters)
        {
            // Simple types read only the first column of the first row. NULL or no row gives
            // default(T), for example 0 for int.
            if (IsSimple(typeof(T)))
            {
                var value = ExecuteScalar(sql, parameters);
                return value == null || value is DBNull ? default(T) : (T)ConvertTo(value, typeof(T));
            }
            var list = QueryForList<T>(sql, parameters);
            return list.Count == 0 ? default(T) : list[0];
        }

        /// <summary>
        /// 分页参数 @offset、@size（pageIndex 从 0 开始），供 "LIMIT @offset, @size" 使用。
        /// </summary>
        public static SQLiteParameter[] PageParameters(int pageIndex, int pageSize)
        {
            // The offset is pageIndex times pageSize, so page 2 with size 20 gives offset 40.
            // Products beyond int range wrap silently.
            return new[] { new SQLiteParameter("@offset", pageIndex * pageSize), new SQLiteParameter("@size", pageSize) };
        }

        private static TResult Execute<TResult>(string sql, SQLiteParameter[] parameters, Func<SQLiteCommand, TResult> run)
        {
            // The folder is created first because SQLite creates a missing database file but not
            // its directory.
            var directory = Path.GetDirectoryName(DatabasePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (var connection = new SQLiteConnection(ConnectionString))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }
                try
                {
                    return run(command);
                }
                finally
                {
                    command.Parameters.Clear();
                }
            }
        }

        private static T Map<T>(IDataRecord record)
        {
            if (IsSimple(typeof(T)))
            {
                return record.IsDBNull(0) ? default(T) : (T)ConvertTo(record.GetValue(0), typeof(T));
            }
            // T needs a public parameterless constructor.
            var item = Activator.CreateInstance<T>();
            for (var index = 0; index < record.FieldCount; index++)
            {
                // Columns match properties case-insensitively. Columns with no writable property
                // and NULL values are skipped, so those properties keep their initial values.
                var property = typeof(T).GetProperty(record.GetName(index), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite || record.IsDBNull(index))
                {
                    continue;
                }
                property.SetValue(item, ConvertTo(record.GetValue(index), property.PropertyType), null);
            }
            return item;
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Nullable types count as their underlying type, so int? is simple.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }

        private static object ConvertTo(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                // Dates become invariant text in yyyy-MM-dd HH:mm:ss form.
                return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(DateTime))
            {
                // Text is parsed with the invariant culture, and text that is not a date throws
                // FormatException.
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                // The enum comes from the numeric value. A number not defined in the enum is kept
                // as it is.
                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            var text = value as string;
            // Whitespace-only text gives the type's default, such as 0 for int, instead of a
            // format error.
            if (text != null && text.Trim().Length == 0)
            {
                return Activator.CreateInstance(type);
            }
            // Invariant rules apply, so "1.5" converts to decimal 1.5 whatever the machine
            // culture.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
