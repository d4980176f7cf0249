/*
 * xUnit tests that run each helper feature against a live PostgreSQL server, named by
 * PG_CONNECTION or a local default. They cover provider setup on a helper and on a factory, case
 * folding of text and parameter names, in, out and in-out parameters, the typed input helpers, and
 * JSON struct parameters. Every helper opens its own connection, so the tests share only the
 * static Lines data.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using NpgsqlTypes;
using TalveNor;
using TalveNor.Postgres;
using Xunit;

namespace TalveNor.Tests
{
    public class JobTests
    {
        public enum Colour { Red, Green }
        public class Line
        {
            public int Qty { get; set; }
            public Colour Colour { get; set; }
            public string Note { get; set; }
        }

        static readonly string Connection = Environment.GetEnvironmentVariable("PG_CONNECTION") ?? "Host=localhost;Username=postgres;Password=postgres";
        /// <summary>
        /// Qty 2 with Green (1) and Qty 3 with Red (0). Traced: sum(qty*colour) is 2*1+3*0=2,
        /// sum(qty) is 5, and the enum names are "Green,Red".
        /// </summary>
        static readonly Line[] Lines = { new Line { Qty = 2, Colour = Colour.Green, Note = "a" }, new Line { Qty = 3, Colour = Colour.Red, Note = "b" } };

        static DbHelper Helper(string text)
        {
            return new DbHelperFactory(Connection).UsePostgresql().CreateDbHelper(text);
        }

        [Fact]
        public void HelperRunsOnPostgresql()
        {
            DbHelper helper = new DbHelper { ConnectionString = Connection, CommandText = "select version()" };
            helper.UsePostgressql();
            Assert.StartsWith("PostgreSQL", (string)helper.ExecuteScalar());
        }

        [Fact]
        public void FactoryHelpersRunOnPostgresql()
        {
            DbHelperFactory factory = new DbHelperFactory(Connection).UsePostgresql();
            // An empty DO block affects no rows, so the test expects -1; select 1 yields a boxed
            // int 1.
            Assert.Equal(-1, factory.CreateDbHelper("do $$ begin end $$").ExecuteNonQuery());
            Assert.Equal(1, factory.CreateDbHelper("select 1").ExecuteScalar());
        }

        [Theory]
        [InlineData(true, "select 'It''s', \"Tab\".x from \"Tab\"", "@val")]
        [InlineData(false, "SELECT 'It''s', \"Tab\".X FROM \"Tab\"", "@Val")]
        public void AutoLowerCaseFoldsTextAndNames(bool autoLowerCase, string text, string name)
        {
            DbHelperFactory factory = new DbHelperFactory(Connection).UsePostgresql(autoLowerCase);
            DbHelper helper = factory.CreateDbHelper("select 'ABC' || @Val");
            helper.AddInParam("@Val", NpgsqlDbType.Text, "");
            // The empty string still concatenates, giving "ABC".
            Assert.Equal("ABC", helper.ExecuteScalar());
            Assert.Equal(name, helper.Parameters[0].ParameterName);
            // With folding on, keywords and bare identifiers are lowercased, while quoted literals
            // and quoted identifiers such as 'It''s' and "Tab" stay as written; the parameter name
            // @Val becomes @val. With folding off, both are unchanged.
            Assert.Equal(text, factory.Provider.OnSetText("SELECT 'It''s', \"Tab\".X FROM \"Tab\""));
        }

        [Fact]
        public void InParamsWithExplicitType()
        {
            DbHelper helper = Helper("select @a || @b || @c || coalesce(@d, 'null')")
                .AddInParam("@a", NpgsqlDbType.Text)
                .AddInParam("@b", NpgsqlDbType.Text, "x")
                .AddInParam("@c", NpgsqlDbType.Varchar, 2, "yz")
                .AddInParam("@d", NpgsqlDbType.Text, null);
            // @a was added without a value. It is set here, before execution, when the value is
            // read.
            helper.Parameters[0].Value = "w";
            // The result is "w", then "x", then "yz" from the size-2 varchar, then "null" because
            // coalesce replaces the NULL sent for @d.
            Assert.Equal("wxyznull", helper.ExecuteScalar());
        }

        [Fact]
        public void NullWithoutDbNullIsNotSent()
        {
            DbHelper helper = Helper("select @a").AddInParam("@a", NpgsqlDbType.Text, null, useDbNullIfNull: false);
            // With useDbNullIfNull false the value stays null instead of DBNull, and the test
            // expects execution to throw.
            Assert.Throws<InvalidOperationException>(() => helper.ExecuteScalar());
        }

        [Fact]
        public void OutParamsReadServerValues()
        {
            // The test expects each output parameter to take the value of the result column whose
            // name matches it without the @.
            DbHelper helper = Helper("select 42 as total, 'ok'::varchar as word")
                .AddOutParam("@total", NpgsqlDbType.Integer)
                .AddOutParam("@word", NpgsqlDbType.Varchar, 10);
            helper.ExecuteNonQuery();
            Assert.Equal(42, helper.Parameters[0].Value);
            Assert.Equal("ok", helper.Parameters[1].Value);
        }

        [Fact]
        public void InOutParamsRoundTrip()
        {
            DbHelper helper = Helper("select @a + 1 as a, @b || '!' as b, @c || '?' as c")
                .AddInOutParam("@a", NpgsqlDbType.Integer)
                .AddInOutParam("@b", NpgsqlDbType.Text, "hi")
                .AddInOutParam("@c", NpgsqlDbType.Varchar, 3, "hey");
            // @a has no initial value, so it is given 1 here. The results are then 1+1=2, "hi!"
            // and "hey?".
            helper.Parameters[0].Value = 1;
            helper.ExecuteNonQuery();
            Assert.Equal(new object[] { 2, "hi!", "hey?" }, helper.Parameters.ConvertAll(p => p.Value));
        }

        [Fact]
        public void TypedInParamsReachTheServer()
        {
            Guid id = Guid.NewGuid();
            DateTime at = new DateTime(2026, 12, 13, 10, 30, 0);
            DbHelper helper = Helper("select row(@i, @l, @v, @t, @c, @b, @m::numeric, @s, @u, @y, @ts, @n, @null)::text")
                .AddIntegerInParam("@i", 1).AddBigintInParam("@l", 2L).AddVarcharInParam("@v", "v").AddTextInParam("@t", "")
                .AddCharInParam("@c", "c").AddBitInParam("@b", true).AddMoneyInParam("@m", 3.5m).AddSmallintInParam("@s", 4)
                .AddUuidInParam("@u", id).AddByteaInParam("@y", new byte[] { 255 }).AddTimestampInParam("@ts", at)
                .AddNumericInParam("@n", 5.25m).AddTimestampInParam("@null", null);
            // In the expected row text, the bit appears as 1, money cast to numeric as 3.50, empty
            // text as "", the bytea with escaped backslashes, and the null timestamp as the empty
            // last field.
            Assert.Equal($"(1,2,v,\"\",c,1,3.50,4,{id},\"\\\\xff\",\"2026-12-13 10:30:00\",5.25,)", helper.ExecuteScalar());
        }

        [Fact]
        public void StructParamBuiltStepByStep()
        {
            DbHelper typed = Helper("select sum(qty * colour) from json_to_recordset(@Items::json) as x(qty int, colour int)");
            // The generic form needs explicit type arguments. The sum of int yields bigint, hence
            // 2L.
            typed.BeginAddStructParam<DbHelper, Line>("@Items").AutoMap().FinishMap(Lines);
            Assert.Equal(2L, typed.ExecuteScalar());
            DbHelper untyped = Helper("select sum(qty) from json_to_recordset(@Items::json) as x(qty int)");
            // Each item maps through its own runtime type, so the Line also sends Colour and Note
            // keys, which json_to_recordset ignores because only qty is declared. The total is
            // 4+5=9.
            untyped.BeginAddStructParam("@Items").AutoMap().FinishMap(new object[] { new { Qty = 4 }, new Line { Qty = 5 } });
            Assert.Equal(9L, untyped.ExecuteScalar());
        }

        [Fact]
        public void StructParamInOneStep()
        {
            // Both lines of Lines give 2+3=5.
            Assert.Equal(5L, Helper("select sum(qty) from json_to_recordset(@items::json) as x(qty int)")
                .AutoMapStructParam("@items", Lines).ExecuteScalar());
            Assert.Equal(7L, Helper("select sum(qty) from json_to_recordset(@items::json) as x(qty int)")
                .AutoMapStructParam("@items", new object[] { new { Qty = 7 } }).ExecuteScalar());
        }

        [Fact]
        public void StructParamSkipsAndEnumNames()
        {
            // Skipping Note leaves no note key, so the column is null and coalesce gives "-". With
            // false, colours arrive as names.
            DbHelper helper = Helper("select string_agg(colour || coalesce(note, '-'), ',') from json_to_recordset(@items::json) as x(colour text, note text)")
                .AutoMapStructParam("@items", Lines, false, "Note");
            Assert.Equal("Green-,Red-", helper.ExecuteScalar());
        }
    }
}
