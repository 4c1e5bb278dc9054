/*
 * Runs SQLHelper's insert, read, update and delete helpers against a live database reached through
 * SqlClient, and checks that a failing query surfaces as an ApplicationException tagged with the
 * method name. The connection string comes from ZALVO_SQLSERVER when set, otherwise a local
 * default.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;
using ZalvoVik;

namespace Zalvario.Tests
{
    // Against the SQL Server stand-in that stubs/services.sh starts; ZALVO_SQLSERVER overrides its connection string.
    public class SQLHelperTests
    {
        static readonly string connString = Environment.GetEnvironmentVariable("ZALVO_SQLSERVER")
            ?? "Server=127.0.0.1,1433;Database=zalvo;User Id=zalvo;Password=zalvo";

        /// <summary>
        /// Runs before each test, since xUnit builds a new instance per test, so the customers
        /// table exists whatever order the tests run in.
        /// </summary>
        public SQLHelperTests()
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                new SqlCommand("CREATE TABLE IF NOT EXISTS customers (id integer PRIMARY KEY, name varchar(50), active boolean, balance float8)", conn).ExecuteNonQuery();
            }
        }

        [Fact]
        public void InsertReadUpdateDelete()
        {
            SQLHelper sql = new SQLHelper(connString);
            // Empties the table with the always-true condition 1=1 first, so ids 1 to 3 do not
            // clash with rows left by an earlier run.
            sql.DeleteRow("customers", "1=1");
            // Each insert reports one affected row; column lists and values go in as raw SQL text.
            Assert.Equal(1, sql.InsertRow("customers", "id, name, active, balance", "1, 'Alpha', true, 1.5"));
            Assert.Equal(1, sql.InsertRow("customers", "id, name, active, balance", "2, 'Beta', false, 2.5"));
            Assert.Equal(1, sql.InsertRow("customers", "id, name, active, balance", "3, 'Gamma', true, 3.5"));

            DataSet all = sql.RetrieveData("id, name", "customers");
            // The returned table is named after the source table rather than the default name
            // Table.
            Assert.Equal("customers", all.Tables[0].TableName);
            Assert.Equal(3, all.Tables[0].Rows.Count);

            DataTable one = sql.RetrieveDataByID("id, name, active, balance", "id = 2", "customers").Tables[0];
            Assert.Equal("customers", one.TableName);
            Assert.Single(one.Rows);
            Assert.Equal(2, one.Rows[0]["id"]);
            Assert.Equal("Beta", one.Rows[0]["name"]);
            Assert.Equal(false, one.Rows[0]["active"]);
            Assert.Equal(2.5, one.Rows[0]["balance"]);

            // Only rows with active = true change, ids 1 and 3, hence 2 affected; deleting id 3
            // then leaves ids 1 and 2, with id 1 renamed.
            Assert.Equal(2, sql.UpdateRow("customers", "name = 'Changed'", "active = true"));
            Assert.Equal(1, sql.DeleteRow("customers", "id = 3"));
            DataTable left = sql.RetrieveData("id, name", "customers").Tables[0];
            Assert.Equal(2, left.Rows.Count);
            Assert.Equal("Changed", left.Select("id = 1")[0]["name"]);
        }

        [Fact]
        public void MissingTableThrowsWithTheMethodAsSource()
        {
            SQLHelper sql = new SQLHelper(connString);
            // The exception's Source is expected to be the helper's name, RetrieveData, and its
            // message keeps the database error naming the table.
            ApplicationException e = Assert.Throws<ApplicationException>(() => sql.RetrieveData("*", "no_such_table"));
            Assert.Equal("RetrieveData", e.Source);
            Assert.Contains("no_such_table", e.Message);
        }
    }
}
