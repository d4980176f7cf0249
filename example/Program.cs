/*
 * Runs two sample queries against PostgreSQL through one factory. The first binds typed input
 * values and reads its two result columns back through output parameters. The second sends an
 * array of objects as a single JSON parameter and reads back one aggregated string.
 */
using System;
using NpgsqlTypes;
using TalveNor;
using TalveNor.Postgres;

namespace TalveNor.Example
{
    public class Item
    {
        public string Name { get; set; }
        public int Qty { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            // The connection string comes from PG_CONNECTION when that variable is set, and
            // otherwise falls back to a local default.
            string connection = Environment.GetEnvironmentVariable("PG_CONNECTION") ?? "Host=localhost;Username=postgres;Password=postgres";
            DbHelperFactory factory = new DbHelperFactory(connection).UsePostgresql();

            DbHelper order = factory.CreateDbHelper("select @Qty * @Price as Total, @Customer || ' at ' || @At as Note")
                .AddIntegerInParam("@Qty", 3)
                .AddNumericInParam("@Price", 2.50m)
                .AddVarcharInParam("@Customer", "Ada")
                .AddTimestampInParam("@At", new DateTime(2026, 12, 13, 9, 0, 0))
                .AddOutParam("@Total", NpgsqlDbType.Numeric)
                .AddOutParam("@Note", NpgsqlDbType.Text);
            order.ExecuteNonQuery();
            // Indexes 4 and 5 are the two output parameters, counted in the order the Add calls
            // ran, so reordering those calls changes which value is printed.
            Console.WriteLine($"total: {order.Parameters[4].Value}, note: {order.Parameters[5].Value}");

            Item[] items = { new Item { Name = "bolt", Qty = 10 }, new Item { Name = "nut", Qty = 25 } };
            // Each Item becomes one JSON object, and json_to_recordset turns the array back into
            // rows, giving text such as "bolt x10, nut x25".
            object summary = factory.CreateDbHelper("select string_agg(Name || ' x' || Qty, ', ') from json_to_recordset(@Items::json) as x(Name text, Qty int)")
                .AutoMapStructParam("@Items", items)
                .ExecuteScalar();
            Console.WriteLine($"items: {summary}");
        }
    }
}
