using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Brinevex.Data
{
    /// <summary>
    /// Value conversion, parameter binding and reflection mapping shared by both back ends.
    /// </summary>
    internal static class DataConversion
    {
        /// <summary>
        /// Null and DBNull give default(T); other values are converted to T (int to long,
        /// long to bool, double to decimal, numbers to enums, ...).
        /// </summary>
        public static T ConvertTo<T>(object value)
        {
            return (T)ConvertTo(value, typeof(T));
        }

        public static object ConvertTo(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }

            if (target.IsEnum)
            {
                return Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
            }

            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as it is sent to the database: null becomes DBNull, an enum its number.
        /// </summary>
        public static object ToDbValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }

            if (value is Enum)
            {
                return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }

            return value;
        }

        /// <summary>
        /// Passes a parameter to <paramref name="add"/>. Uses of the parameter in the SQL (:Name
        /// or @Name, whole word) are matched without regard to case and written with the
        /// name as given. An enumerable value (not a string or a byte array) is passed as Name0,
        /// Name1, ... and each use becomes that list (NULL when the list is empty). Returns the
        /// SQL to run.
        /// </summary>
        public static string Bind(string sql, string name, object value, Action<string, object> add)
        {
            Regex uses = new Regex(@"([:@])" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase);

            if (value is IEnumerable list && !(value is string) && !(value is byte[]))
            {
                List<string> names = new List<string>();
                foreach (object item in list)
                {
                    string itemName = name + names.Count;
                    names.Add(itemName);
                    add(itemName, ToDbValue(item));
                }

                return uses.Replace(sql, m => names.Count == 0 ? "NULL" : string.Join(",", names.Select(n => m.Groups[1].Value + n)));
            }

            add(name, ToDbValue(value));
            return uses.Replace(sql, m => m.Groups[1].Value + name);
        }

        /// <summary>
        /// Builds a T from the current row: each column sets the writable property of the same
        /// name (case-insensitive), converted to the property type.
        /// </summary>
        public static T MapEntity<T>(IDataRecord record)
        {
            ConstructorInfo constructor = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            object entity = constructor != null ? constructor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(typeof(T));
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);

            for (int i = 0; i < record.FieldCount; i++)
            {
                string column = record.GetName(i);
                PropertyInfo property = properties.FirstOrDefault(p => p.CanWrite && p.GetIndexParameters().Length == 0 &&
                    string.Equals(p.Name, column, StringComparison.OrdinalIgnoreCase));

                if (property != null)
                {
                    property.SetValue(entity, ConvertTo(record.GetValue(i), property.PropertyType));
                }
            }

            return (T)entity;
        }

        /// <summary>
        /// Public readable properties of simple types whose names are among the given columns.
        /// </summary>
        public static IList<PropertyInfo> GetColumnProperties(Type type, ICollection<string> columns)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType) &&
                    columns.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// The key column: Id when the type has it, otherwise its first column property.
        /// </summary>
        public static PropertyInfo GetKeyProperty(IList<PropertyInfo> properties)
        {
            return properties.FirstOrDefault(p => string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase)) ?? properties.FirstOrDefault();
        }

        public static List<string> GetColumnNames(IDataRecord record)
        {
            List<string> columns = new List<string>();
            for (int i = 0; i < record.FieldCount; i++)
            {
                columns.Add(record.GetName(i));
            }

            return columns;
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) ||
                type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]) || type == typeof(object);
        }
    }
}
