/*
 * Command-line example that opens either a SQLite file or a SQL Server database behind the same
 * IDataSource interface and then runs one fixed script on it. Main picks the source from the first
 * argument and the exact argument count, opens it and hands it to Run. Run drops and recreates a
 * person table, inserts two parameterised rows inside a transaction, and reads them back in id
 * order. It then prints the row count and shows the byte-length string helpers on the last name
 * read. The using block disposes the source once Run returns.
 */
using System;
using System.Data;
using RENVILIN.Data;
using RENVILIN.Data.Source;

namespace RENVILIN.Data.Example
{
    /// <summary>
    /// 示例: sqlite &lt;file&gt; | mssql &lt;address&gt; &lt;user&gt; &lt;password&gt; &lt;database&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            IDataSource source;
            if (args.Length == 2 && args[0] == "sqlite")
            {
                source = new Sqlite();
                // SQLite needs only the file path, so the user, password and database slots stay
                // null; both sources get the same last argument, 10.
                source.Open(args[1], null, null, null, 10);
            }
            else if (args.Length == 5 && args[0] == "mssql")
            {
                source = new MSsqlSource();
                source.Open(args[1], args[2], args[3], args[4], 10);
            }
            else
            {
                Console.Error.WriteLine("usage: sqlite <file> | mssql <address> <user> <password> <database>");
                // Any other argument shape opens nothing and exits with 2; a completed run returns
                // 0.
                return 2;
            }
            using (source)
            {
                Run(source);
            }
            return 0;
        }

        /// <summary>
        /// 建表、事务内插入两行、读回并计数
        /// </summary>
        public static void Run(IDataSource source)
        {
            // Dropping first lets the example run again on the same file or database and still end
            // with exactly two rows.
            source.CommandText = "DROP TABLE IF EXISTS person";
            source.ExecuteNonQuery();
            source.CommandText = "CREATE TABLE person (id INT, name NVARCHAR(50), born DATETIME)";
            source.ExecuteNonQuery();

            source.BeginTransaction();
            source.CommandText = "INSERT INTO person (id, name, born) VALUES (@id, @name, @born)";
            source.addParameter("@id", 1, DbType.Int32);
            source.addParameter("@name", "Alice", 50, ParameterDirection.Input, SqlDbType.NVarChar);
            source.addParameter("@born", "1990-01-02 03:04:05", SqlDbType.VarChar);
            source.ExecuteNonQuery(true);
            // The parameters for the second row are added afresh with new values before the second
            // insert.
            source.addParameter("@id", 2, DbType.Int32);
            source.addParameter("@name", "王小明", 50, ParameterDirection.Input, SqlDbType.NVarChar);
            // The second row stores NULL for born; the tests show GetReaderDataTime turning NULL
            // into DateTime.MinValue, which would print here as 0001-01-01 00:00:00.
            source.addParameter("@born", null, SqlDbType.VarChar);
            source.ExecuteNonQuery(true);
            source.CommitTransaction();

            source.CommandText = "SELECT id, name, born FROM person ORDER BY id";
            string last = null;
            using (var reader = source.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Rows come back ordered by id, so after the loop last holds the name of row
                    // 2.
                    last = reader.GetReaderString("name");
                    Console.WriteLine($"{reader.GetReaderString(0)} {last} {reader.GetReaderDataTime("born"):yyyy-MM-dd HH:mm:ss}");
                }
            }
            Console.WriteLine("count: " + source.ExecuteScalar("SELECT COUNT(*) FROM person"));
            // ByteSubstring keeps only whole characters that fit in the byte limit of
            // Encoding.Default; where that is UTF-8, each of these three characters takes 3 bytes,
            // so ByteLength is 9 and a limit of 4 keeps just the first character.
            Console.WriteLine($"ByteLength({last}) = {last.ByteLength()}, ByteSubstring({last}, 4) = {last.ByteSubstring(4)}");
        }
    }
}
