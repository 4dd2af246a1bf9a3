/*
 * Tests the Sqlite implementation of IDataSource against real database files. Each test gets a
 * fresh file from NewFile and usually opens it through OpenWithTable, which creates table t. The
 * tests then run inserts and reads through the same source. They check the three addParameter
 * overloads, when parameters are kept or dropped, that Dispose closes the connection, and that
 * commit and rollback behave as expected when a second source shares the file.
 */
using System;
using System.Data;
using System.IO;
using RENVILIN.Data;
using RENVILIN.Data.Source;
using Xunit;

namespace RENVILIN.Data.Tests
{
    public class SqliteTests
    {
        private class ProbedSqlite : Sqlite
        {
            /// <summary>
            /// Exposes the base class's Connection so a test can watch its state. The test expects
            /// reading it after Dispose to throw ObjectDisposedException.
            /// </summary>
            public ConnectionState State => Connection.State;
        }

        /// <summary>
        /// Each call creates a new temporary subdirectory, so tests never share a database file.
        /// </summary>
        internal static string NewFile() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.db");

        private static IDataSource OpenWithTable(string file)
        {
            IDataSource source = new Sqlite();
            source.Open(file, null, null, null, 10);
            // IF NOT EXISTS lets two sources open the same file and both run this, as the
            // transaction test does.
            source.CommandText = "CREATE TABLE IF NOT EXISTS t (id INT, name NVARCHAR(20), price DECIMAL(9,2))";
            source.ExecuteNonQuery();
            return source;
        }

        [Fact]
        public void InsertsWithEachParameterFormAndReadsBack()
        {
            using (var source = OpenWithTable(NewFile()))
            {
                source.CommandText = "INSERT INTO t (id, name, price) VALUES (@id, @name, @price)";
                source.addParameter("@id", 7, DbType.Int32);
                source.addParameter("@name", "seven", 20);
                source.addParameter("@price", 1.5m, SqlDbType.Decimal, ParameterDirection.Input, 9, 2);
                Assert.Equal(1, source.ExecuteNonQuery());

                source.CommandText = "SELECT id, name, price FROM t";
                using (var reader = source.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The INT column is read as a 64-bit integer, so the expected value is 7L.
                    Assert.Equal(7L, reader.GetInt64(0));
                    Assert.Equal("seven", reader.GetReaderString("name"));
                    // Converting to double keeps the check independent of the CLR type the
                    // provider returns for the DECIMAL column.
                    Assert.Equal(1.5, Convert.ToDouble(reader["price"]));
                }
                // COUNT(*) comes back as a long, hence 1L rather than 1.
                Assert.Equal(1L, source.ExecuteScalar("SELECT COUNT(*) FROM t"));
            }
        }

        [Fact]
        public void ParametersAreKeptOrClearedAsDocumented()
        {
            using (var source = OpenWithTable(NewFile()))
            {
                source.CommandText = "INSERT INTO t (id) VALUES (@id)";
                source.addParameter("@id", 1, DbType.Int32);
                source.ExecuteNonQuery();
                Assert.Equal(1, source.getParameter("@id"));
                // ExecuteScalar(text) keeps the parameter; the CommandText setter drops it.
                Assert.Equal(1L, source.ExecuteScalar("SELECT COUNT(*) FROM t WHERE id = @id"));
                source.CommandText = "SELECT @id";
                Assert.ThrowsAny<ArgumentException>(() => source.getParameter("@id"));

                source.CommandText = "INSERT INTO t (id) VALUES (@id)";
                source.addParameter("@id", 2, DbType.Int32);
                // Passing true is expected to clear the parameters after execution, which the next
                // line checks.
                source.ExecuteNonQuery(true);
                Assert.ThrowsAny<ArgumentException>(() => source.getParameter("@id"));
            }
        }

        [Fact]
        public void DisposeClosesTheConnection()
        {
            var source = new ProbedSqlite();
            source.Open(NewFile(), null, null, null, 10);
            Assert.Equal(ConnectionState.Open, source.State);
            source.Dispose();
            Assert.Throws<ObjectDisposedException>(() => source.State);
        }

        [Fact]
        public void CommitKeepsAndRollbackDrops()
        {
            string file = NewFile();
            // Both sources open one file, so other can write while source has a transaction begun.
            using (var source = OpenWithTable(file))
            using (var other = OpenWithTable(file))
            {
                source.BeginTransaction();
                // At ReadCommitted the begun transaction holds no write lock until it writes.
                other.CommandText = "INSERT INTO t (id) VALUES (0)";
                other.ExecuteNonQuery();
                source.CommandText = "INSERT INTO t (id) VALUES (1)";
                source.ExecuteNonQuery();
                source.CommitTransaction();

                source.BeginTransaction();
                source.CommandText = "INSERT INTO t (id) VALUES (2)";
                source.ExecuteNonQuery();
                source.RollBackTransaction();

                // Rows 0 and 1 survive and row 2 is rolled back, giving a count of 2.
                Assert.Equal(2L, source.ExecuteScalar("SELECT COUNT(*) FROM t"));
            }
        }
    }
}
