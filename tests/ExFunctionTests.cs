/*
 * xUnit tests for the reader and string extension helpers. The first test reads one SQLite row to
 * check that GetReaderString gives null for a NULL or unknown column and that GetReaderDataTime
 * parses text and gives DateTime.MinValue for NULL. The second test checks that ByteLength and
 * ByteSubstring count bytes of Encoding.Default and treat null as empty.
 */
using System;
using System.Text;
using RENVILIN.Data;
using RENVILIN.Data.Source;
using Xunit;

namespace RENVILIN.Data.Tests
{
    public class ExFunctionTests
    {
        [Fact]
        public void ReaderHelpersReadValuesAndNulls()
        {
            using (IDataSource source = new Sqlite())
            {
                source.Open(SqliteTests.NewFile(), null, null, null, 10);
                source.CommandText = "SELECT 'x' AS a, NULL AS b, '2020-01-02 03:04:05' AS d";
                using (var reader = source.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("x", reader.GetReaderString("a"));
                    Assert.Equal("x", reader.GetReaderString(0));
                    Assert.Null(reader.GetReaderString("b"));
                    Assert.Null(reader.GetReaderString(1));
                    // A column name that the row does not have gives null instead of throwing.
                    Assert.Null(reader.GetReaderString("missing"));
                    Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), reader.GetReaderDataTime("d"));
                    Assert.Equal(DateTime.MinValue, reader.GetReaderDataTime("b"));
                }
            }
        }

        [Fact]
        public void ByteHelpersCountBytesOfTheDefaultEncoding()
        {
            Assert.Equal(5, "hello".ByteLength());
            Assert.Equal("hel", "hello".ByteSubstring(3));
            Assert.Equal(0, ((string)null).ByteLength());
            Assert.Equal(0, "".ByteLength());
            Assert.Null(((string)null).ByteSubstring(3));
            Assert.Equal("", "hello".ByteSubstring(0));

            int wide = Encoding.Default.GetByteCount("中");
            // Where Encoding.Default is UTF-8, wide is 3, so "ab中文" is 8 bytes, and a limit of 7
            // stops before 文, whose bytes would run to 8.
            Assert.Equal(2 + 2 * wide, "ab中文".ByteLength());
            // The character that would pass the limit is left out whole.
            Assert.Equal("ab中", "ab中文".ByteSubstring(2 + 2 * wide - 1));
        }
    }
}
