/*
 * Tests MSsqlSource against the TDS stub server. The StubServer fixture starts that server once
 * per test class, on a free loopback port, with a new SQLite file and the login sa/secret. Each
 * test opens its own connection, and OpenWithTable gives every test a differently named table in
 * the one shared file. The expected values follow what the stub returns: integers arrive as 64-bit
 * values, a DECIMAL column as a double, and a SET assignment as an output parameter. Error cases
 * cover a wrong password, a port with no listener, a failing command and OpenLocation with no
 * local server.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using RENVILIN.Data.Source;
using SqlServerStub;
using Xunit;

namespace RENVILIN.Data.Tests
{
    public class StubServer
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; Start returns the one actually bound, which
        /// then goes into the server,port address form.
        /// </summary>
        public readonly string Address = "127.0.0.1," + new TdsServer(0, SqliteTests.NewFile(), "sa", "secret").Start();
    }

    public class MSsqlSourceTests : IClassFixture<StubServer>
    {
        private readonly string address;

        public MSsqlSourceTests(StubServer server)
        {
            address = server.Address;
        }

        private MSsqlSource OpenWithTable(string table)
        {
            var source = new MSsqlSource();
            source.Open(address, "sa", "secret", "shop", 10);
            // The tests share one SQLite file through the fixture, so each must use its own table
            // name, or CREATE TABLE would fail on a name another test already made.
            source.CommandText = "CREATE TABLE " + table + " (id INT, name NVARCHAR(20), price DECIMAL(9,2))";
            source.ExecuteNonQuery();
            return source;
        }

        [Fact]
        public void OpensWithLoginAndRunsCommands()
        {
            using (var source = OpenWithTable("items"))
            {
                // Open asked for shop, and the stub's login reply names whatever database was
                // requested.
                Assert.Equal("shop", source.defaultDB);
                source.CommandText = "INSERT INTO items (id, name, price) VALUES (@id, @name, @price)";
                source.addParameter("@id", 7, DbType.Int32);
                source.addParameter("@name", "seven", 20, ParameterDirection.Input, SqlDbType.NVarChar);
                source.addParameter("@price", 12.34m, SqlDbType.Decimal, ParameterDirection.Input, 9, 2);
                Assert.Equal(1, source.ExecuteNonQuery(true));
                source.CommandText = "INSERT INTO items (id, name, price) VALUES (@id, @name, @price)";
                source.addParameter("@id", 8, DbType.Int32);
                source.addParameter("@name", null, 20);
                source.addParameter("@price", null, SqlDbType.Decimal);
                source.ExecuteNonQuery(true);

                source.CommandText = "SELECT id, name, price FROM items ORDER BY id";
                using (var reader = source.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("7", reader.GetReaderString(0));
                    Assert.Equal("seven", reader.GetReaderString("name"));
                    // SQLite stores 12.34 in the DECIMAL column as a real number, and the stub
                    // sends that column as a double, hence 12.34 and not 12.34m.
                    Assert.Equal(12.34, reader["price"]);
                    Assert.True(reader.Read());
                    Assert.Null(reader.GetReaderString("name"));
                    Assert.Null(reader.GetReaderString("price"));
                }
                // COUNT(*) is an SQLite integer, which the stub sends as a 64-bit value, hence 2L.
                Assert.Equal(2L, source.ExecuteScalar("SELECT COUNT(*) FROM items"));

                // The stub runs this as SELECT @id * 2 and puts the result, 42, into @total, which
                // goes back with its declared Int32 type, hence the int 42.
                source.CommandText = "SET @total = @id * 2";
                source.addParameter("@id", 21, DbType.Int32);
                source.addParameter("@total", null, DbType.Int32, ParameterDirection.Output);
                source.ExecuteNonQuery();
                Assert.Equal(42, source.getParameter("@total"));
            }
        }

        [Fact]
        public void CommitKeepsAndRollbackDrops()
        {
            using (var source = OpenWithTable("moves"))
            {
                source.BeginTransaction();
                source.CommandText = "INSERT INTO moves (id) VALUES (1)";
                source.ExecuteNonQuery();
                source.CommitTransaction();

                source.BeginTransaction();
                source.CommandText = "INSERT INTO moves (id) VALUES (2)";
                source.ExecuteNonQuery();
                source.RollBackTransaction();

                Assert.Equal(1L, source.ExecuteScalar("SELECT COUNT(*) FROM moves"));
            }
        }

        [Fact]
        public void OpenAndCommandErrorsAreReported()
        {
            // The stub answers the wrong password with login error 18456, whose text must surface
            // in a plain Exception.
            var ex = Assert.Throws<Exception>(() => new MSsqlSource().Open(address, "sa", "wrong", "shop", 10));
            Assert.Contains("Login failed for user 'sa'", ex.Message);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 and stopping at once gives a port where nothing listens, so the open
            // with a limit of 1 cannot connect and is expected to end in a TimeoutException.
            int unused = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Throws<TimeoutException>(() => new MSsqlSource().Open("127.0.0.1," + unused, "sa", "secret", "shop", 1));

            using (var source = new MSsqlSource())
            {
                source.Open(address, "sa", "secret", "shop", 10);
                source.CommandText = "SELECT * FROM no_such_table";
                Assert.Throws<SqlException>(() => source.ExecuteScalar());
                // A failed command must leave the connection usable for the next one.
                Assert.Equal(1L, source.ExecuteScalar("SELECT 1"));
            }
        }

        [Fact]
        public void OpenLocationTimesOutWithNoLocalServer()
        {
            // No local server is expected here, so opening with a limit of 1 must end in a
            // TimeoutException.
            Assert.Throws<TimeoutException>(() => new MSsqlSource().OpenLocation("shop", 1));
        }
    }
}
