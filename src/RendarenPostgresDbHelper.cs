/*
 * Connects the DbHelper layer to PostgreSQL. The two Use extensions install a
 * PostgresSqlDataProvider on a helper or on a factory, and that provider supplies Npgsql
 * connections and parameters and can lower-case command text and parameter names. The parameter
 * extensions build NpgsqlParameter objects with an explicit NpgsqlDbType, direction and size, and
 * pass each one to helper.AddParam, whose T result lets calls chain. The typed Add...InParam
 * shortcuts fix the NpgsqlDbType and go through the generic AddInParam overloads, so null handling
 * is decided in one place.
 */
using System;
using TalveNor;
using Npgsql;
using TalveNor.Utils;

namespace TalveNor.Postgres
{
    public static class RendarenPostgresDbExtensions
    {
        /// <summary>
        /// Replaces any provider the helper already had and returns the same helper, so the call
        /// can start a chain. With autoLowerCase false, SQL text and parameter names pass through
        /// unchanged.
        /// </summary>
        public static DbHelper<T> UsePostgressql<T>(this DbHelper<T> helper, bool autoLowerCase = true) where T : DbHelper<T>
        {
            helper.DbProvider = new PostgresSqlDataProvider(autoLowerCase);
            return helper;
        }

        /// <summary>
        /// Works like the helper version but sets the factory's Provider. Since this is a plain
        /// assignment, the last call wins.
        /// </summary>
        public static DbHelperFactory UsePostgresql(this DbHelperFactory factory, bool autoLowerCase = true)
        {
            factory.Provider = new PostgresSqlDataProvider(autoLowerCase);
            return factory;
        }
    }

    /// <summary>
    /// Holds the Postgres-specific hooks that IAdoNetProviderFactory exposes: creating objects
    /// through Npgsql, and optionally lower-casing command text and parameter names.
    /// </summary>
    public class PostgresSqlDataProvider : IAdoNetProviderFactory
    {
        /// <summary>
        /// Read by OnSetParamter and OnSetText and set only in the constructor, so one provider
        /// instance treats every command the same way.
        /// </summary>
        private bool AutoLowerCase = true;

        public PostgresSqlDataProvider(bool autoLowerCase = true) { AutoLowerCase = autoLowerCase; }

        /// <summary>
        /// The returned connection is not opened here; opening and disposing it are left to the
        /// caller.
        /// </summary>
        public System.Data.IDbConnection CreateConnection(string connectionString)
        {
            return new NpgsqlConnection(connectionString);
        }

        public System.Data.IDbDataParameter CreateParameter()
        {
            return new NpgsqlParameter();
        }

        public System.Data.IDbDataParameter OnSetParamter(System.Data.IDbDataParameter parameter)
        {
            if (AutoLowerCase)
            {
                parameter.ParameterName = parameter.ParameterName.ToLower();
            }
            return parameter;
        }

        public string OnSetText(string cmdText)
        {
            // The pattern splits the text into single-quoted runs, double-quoted runs and runs
            // with no quote, and only the last kind is lowered. Example: SELECT Id FROM "Users"
            // WHERE Tag = 'X' becomes select id from "Users" where tag = 'X'. An escaped literal
            // such as 'it''s' matches as two literals, 'it' and 's', and both are kept. A quote
            // with no partner matches no alternative and is left as it is, while the text after it
            // is lowered.
            if (!AutoLowerCase) return cmdText;
            // Only the text outside 'string literals' and "quoted names" is lowered, so 'ABC' in
            // the SQL reaches the server as 'ABC'.
            return System.Text.RegularExpressions.Regex.Replace(cmdText, "'[^']*'|\"[^\"]*\"|[^'\"]+", m => m.Value[0] == '\'' || m.Value[0] == '"' ? m.Value : m.Value.ToLower());
        }
    }

    public static class PostgresNpgsqlParameterExtension
    {
        /// <summary>
        /// This is the default for every useDbNullIfNull argument. A null value is sent as
        /// DBNull.Value, which ADO.NET reads as SQL NULL; passing false keeps a raw null in Value.
        /// </summary>
        const bool UseDbNullIfnull = true;
        /// <summary>
        /// Value is left unset, and Direction keeps the ADO.NET default of Input.
        /// </summary>
        public static T AddInParam<T>(this DbHelper<T> helper, string parameterName, NpgsqlTypes.NpgsqlDbType dbType) where T : DbHelper<T>
        {
            return helper.AddParam(new NpgsqlParameter() { ParameterName = parameterName, NpgsqlDbType = dbType });
        }
        public static T AddInParam<T>(this DbHelper<T> helper, string parameterName, NpgsqlTypes.NpgsqlDbType dbType, object value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddParam(new NpgsqlParameter() { ParameterName = parameterName, NpgsqlDbType = dbType, Value = useDbNullIfNull ? (value ?? DBNull.Value) : value });
        }
        /// <summary>
        /// Size is copied as given; the Varchar, Text and Char shortcuts below work it out from the
        /// string length.
        /// </summary>
        public static T AddInParam<T>(this DbHelper<T> helper, string parameterName, NpgsqlTypes.NpgsqlDbType dbType, int size, object value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddParam(new NpgsqlParameter() { ParameterName = parameterName, Size = size, NpgsqlDbType = dbType, Value = useDbNullIfNull ? (value ?? DBNull.Value) : value });
        }

        /// <summary>
        /// No Value is set because the direction is Output; the sized overload below differs only
        /// in setting Size.
        /// </summary>
        public static T AddOutParam<T>(this DbHelper<T> helper, string parameterName, NpgsqlTypes.NpgsqlDbType dbType) where T : DbHelper<T>
        {
            return helper.AddParam(new NpgsqlParameter() { ParameterName = parameterName, NpgsqlDbType = dbType, Direction = System.Data.ParameterDirection.Output });
        }
        public static T AddOutParam<T>(this DbHelper<T> helper, string parameterName, NpgsqlTypes.NpgsqlDbType dbType, int size) where T : DbHelper<T>
        {
            return helper.AddParam(new NpgsqlParameter() { ParameterName = parameterName, Size = size, NpgsqlDbType = dbType, Direction = System.Data.ParameterDirection.Output });
        }

        public static T AddInOutParam<T>(this DbHelper<T> helper, string parameterName, NpgsqlTypes.NpgsqlDbType dbType) where T : DbHelper<T>
        {
            return helper.AddParam(new NpgsqlParameter() { ParameterName = parameterName, NpgsqlDbType = dbType, Direction = System.Data.ParameterDirection.InputOutput });
        }
        /// <summary>
        /// Nulls follow the same DBNull rule as the input overloads, and the value is sent while
        /// Direction is InputOutput.
        /// </summary>
        public static T AddInOutParam<T>(this DbHelper<T> helper, string parameterName, NpgsqlTypes.NpgsqlDbType dbType, object value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddParam(new NpgsqlParameter() { ParameterName = parameterName, NpgsqlDbType = dbType, Value = useDbNullIfNull ? (value ?? DBNull.Value) : value, Direction = System.Data.ParameterDirection.InputOutput });
        }
        public static T AddInOutParam<T>(this DbHelper<T> helper, string parameterName, NpgsqlTypes.NpgsqlDbType dbType, int size, object value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddParam(new NpgsqlParameter() { ParameterName = parameterName, Size = size, NpgsqlDbType = dbType, Value = useDbNullIfNull ? (value ?? DBNull.Value) : value, Direction = System.Data.ParameterDirection.InputOutput });
        }

        /// <summary>
        /// Returns a builder for TValue rows that is bound to this helper and name. The two
        /// overloads differ only in the row type, which is object for the untyped one.
        /// </summary>
        public static StructParameterConstructor<T, TValue> BeginAddStructParam<T, TValue>(this DbHelper<T> helper, string parameterName) where T : DbHelper<T>
        {
            return new StructParameterConstructor<T, TValue>(parameterName: parameterName, helper: helper);
        }

        public static StructParameterConstructor<T, object> BeginAddStructParam<T>(this DbHelper<T> helper, string parameterName) where T : DbHelper<T>
        {
            return new StructParameterConstructor<T, object>(parameterName: parameterName, helper: helper);
        }

        /// <summary>
        /// One-call form: AutoMap receives enumToInt and skips, then FinishMap takes the rows and
        /// returns the helper for chaining.
        /// </summary>
        public static T AutoMapStructParam<T, TValue>(this DbHelper<T> helper, string parameterName, System.Collections.Generic.IEnumerable<TValue> value, bool enumToInt = true, params string[] skips) where T : DbHelper<T>
        {
            return new StructParameterConstructor<T, TValue>(parameterName: parameterName, helper: helper).AutoMap(enumToInt: enumToInt, skips: skips).FinishMap(value: value);
        }

        public static T AutoMapStructParam<T>(this DbHelper<T> helper, string parameterName, System.Collections.Generic.IEnumerable<object> value, bool enumToInt = true, params string[] skips) where T : DbHelper<T>
        {
            return new StructParameterConstructor<T, object>(parameterName: parameterName, helper: helper).AutoMap(enumToInt: enumToInt, skips: skips).FinishMap(value: value);
        }



        /// <summary>
        /// The int? is boxed, so a null nullable reaches AddInParam as a null object and becomes
        /// DBNull.Value under the default.
        /// </summary>
        public static T AddIntegerInParam<T>(this DbHelper<T> helper, string parameterName, System.Int32? value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Integer, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        public static T AddBigintInParam<T>(this DbHelper<T> helper, string parameterName, System.Int64? value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Bigint, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        public static T AddVarcharInParam<T>(this DbHelper<T> helper, string parameterName, System.String value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            // Size is the string length, or 0 for null; for example, "abc" gives Size 3. The Text
            // and Char shortcuts follow the same pattern.
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Varchar, value == null ? 0 : value.Length, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        public static T AddTextInParam<T>(this DbHelper<T> helper, string parameterName, System.String value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Text, value == null ? 0 : value.Length, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        public static T AddCharInParam<T>(this DbHelper<T> helper, string parameterName, System.String value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Char, value == null ? 0 : value.Length, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        /// <summary>
        /// bool? is mapped to NpgsqlDbType.Bit, not to Boolean.
        /// </summary>
        public static T AddBitInParam<T>(this DbHelper<T> helper, string parameterName, System.Boolean? value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Bit, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        /// <summary>
        /// Money here and Numeric below both take decimal?; only the NpgsqlDbType differs.
        /// </summary>
        public static T AddMoneyInParam<T>(this DbHelper<T> helper, string parameterName, System.Decimal? value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Money, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        public static T AddSmallintInParam<T>(this DbHelper<T> helper, string parameterName, System.Int16? value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Smallint, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        public static T AddUuidInParam<T>(this DbHelper<T> helper, string parameterName, System.Guid? value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Uuid, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        /// <summary>
        /// byte[] is a reference type, so a null array goes straight to the DBNull rule without
        /// boxing, and no Size is set.
        /// </summary>
        public static T AddByteaInParam<T>(this DbHelper<T> helper, string parameterName, System.Byte[] value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Bytea, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        /// <summary>
        /// NpgsqlDbType.Timestamp is the timestamp type without time zone.
        /// </summary>
        public static T AddTimestampInParam<T>(this DbHelper<T> helper, string parameterName, System.DateTime? value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Timestamp, value: value, useDbNullIfNull: useDbNullIfNull);
        }

        public static T AddNumericInParam<T>(this DbHelper<T> helper, string parameterName, System.Decimal? value, bool useDbNullIfNull = UseDbNullIfnull) where T : DbHelper<T>
        {
            return helper.AddInParam(parameterName, NpgsqlTypes.NpgsqlDbType.Numeric, value: value, useDbNullIfNull: useDbNullIfNull);
        }

    }
}
