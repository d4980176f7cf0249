/*
 * Turns a sequence of objects into one JSON text parameter. The caller constructs the builder with
 * a parameter name and helper, may call AutoMap to choose enum handling and skipped properties,
 * and then calls FinishMap. FinishMap reflects over each item, builds one dictionary per item,
 * serializes the list and appends the parameter to the helper, returning it for chaining.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text.Json;

namespace TalveNor.Utils
{
    /// <summary>
    /// Builds a structured list parameter. The list is sent as one JSON text value: an array with
    /// one object per value and one key per public property, which SQL reads with
    /// json_to_recordset(@name::json).
    /// </summary>
    public class StructParameterConstructor<T, TValue> where T : DbHelper<T>
    {
        private readonly string parameterName;
        private readonly DbHelper<T> helper;
        /// <summary>
        /// These defaults mean that calling FinishMap without AutoMap writes enums as integers and
        /// skips nothing.
        /// </summary>
        private bool enumToInt = true;
        private string[] skips = new string[0];

        public StructParameterConstructor(string parameterName, DbHelper<T> helper)
        {
            this.parameterName = parameterName;
            this.helper = helper;
        }

        /// <summary>
        /// Skip names are compared exactly and are case-sensitive against property names.
        /// </summary>
        public StructParameterConstructor<T, TValue> AutoMap(bool enumToInt = true, params string[] skips)
        {
            this.enumToInt = enumToInt;
            this.skips = skips;
            return this;
        }

        public T FinishMap(IEnumerable<TValue> value)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (TValue item in value)
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                // The runtime type of each item is used, not TValue, so a mixed sequence gives
                // each row its own keys.
                foreach (PropertyInfo property in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (Array.IndexOf(skips, property.Name) >= 0) continue;
                    object field = property.GetValue(item);
                    // An enum such as Green becomes 1, or "Green" when enumToInt is false. A null
                    // property value is not an Enum, so it stays null and is written as JSON null.
                    if (field is Enum) field = enumToInt ? Convert.ToInt32(field) : field.ToString();
                    // Keys pass through the provider's text hook, so a provider that changes text
                    // case changes the keys too. The keys must match the column names that
                    // json_to_recordset declares.
                    row[helper.DbProvider.OnSetText(property.Name)] = field;
                }
                rows.Add(row);
            }
            // The parameter gets no database type and holds a string, which is why the SQL casts
            // it with ::json. An empty sequence sends "[]".
            IDbDataParameter parameter = helper.DbProvider.CreateParameter();
            parameter.ParameterName = parameterName;
            parameter.Value = JsonSerializer.Serialize(rows);
            return helper.AddParam(parameter);
        }
    }
}
