using System;
using System.Collections.Generic;
using System.Data;

namespace Z.Core.ExtentionMethods
{
    /// <summary>
    /// Maps rows onto objects: each column is set on the public property of the same name,
    /// converted to its type. A NULL leaves the default; a column with no property is skipped.
    /// Both methods close the reader, and with it a connection opened with CloseConnection.
    /// </summary>
    public static class DataReaderExtentions
    {
        public static List<T> ToList<T>(this IDataReader reader) where T : new()
        {
            var list = new List<T>();
            using (reader)
            {
                while (reader.Read())
                {
                    list.Add(ToItem<T>(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the first row, or default(T) when there is none.
        /// </summary>
        public static T ToObject<T>(this IDataReader reader) where T : new()
        {
            using (reader)
            {
                return reader.Read() ? ToItem<T>(reader) : default(T);
            }
        }

        private static T ToItem<T>(IDataRecord record) where T : new()
        {
            var item = new T();
            for (int i = 0; i < record.FieldCount; i++)
            {
                var property = typeof(T).GetProperty(record.GetName(i));
                if (property != null && !record.IsDBNull(i))
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(item, Convert.ChangeType(record.GetValue(i), type));
                }
            }
            return item;
        }
    }
}
