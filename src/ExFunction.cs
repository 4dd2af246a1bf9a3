/*
 * Extension helpers for reading IDataReader columns as strings or dates and for measuring or
 * cutting strings by encoded byte count. Byte counts use Encoding.Default, so results follow that
 * encoding rather than the number of UTF-16 chars. The by-name GetReaderString resolves the column
 * ordinal and hands off to the by-index overload.
 */
using System;
using System.Data;
using System.Text;

namespace RENVILIN.Data
{
    /// <summary>
    /// 扩展函数
    /// </summary>
    public static class ExFunction
    {
        /// <summary>
        /// 获取对应列的String值
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetReaderString(this IDataReader obj, string name)
        {
            // Any exception, whether from GetOrdinal on an unknown column or from the index
            // overload, is swallowed and turns into null.
            try
            {
                var index = obj.GetOrdinal(name);
                return GetReaderString(obj, index);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取字符串字节长度
        /// </summary>
        /// <param name="obj">值</param>
        /// <returns></returns>
        public static int ByteLength(this string obj)
        {
            // Null and empty both give 0 without calling the encoder.
            if (string.IsNullOrEmpty(obj))
            {
                return 0;
            }
            return Encoding.Default.GetByteCount(obj);
        }


        /// <summary>
        /// 根据字节截取字符串
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string ByteSubstring(this string obj, int length)
        {
            // Null returns null here, whereas ByteLength maps null to 0.
            if (obj == null)
            {
                return null;
            }
            var str = new StringBuilder();
            int cur = 0;
            for (int i = 0; i < obj.Length; i++)
            {
                var c = obj[i];
                // Bytes are counted one char at a time and added up. For example, with length 5
                // and a default encoding that uses two bytes per CJK char, "ab中文" counts 1, 2, 4,
                // then 6, and returns "ab中".
                cur += Encoding.Default.GetByteCount(new char[] { c });
                // A char that would pass the limit is dropped whole, never split. A length of 0 or
                // less yields an empty string.
                if (cur > length)
                {
                    break;
                }
                str.Append(c);
            }
            return str.ToString();
        }


        /// <summary>
        /// 获取对应列的String值
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string GetReaderString(this IDataReader obj, int index)
        {
            // A null reader or a DBNull value gives null; any other value is returned through
            // ToString.
            if (obj != null && obj[index] != null && obj[index] != DBNull.Value)
            {
                return obj[index].ToString();
            }
            return null;
        }

        /// <summary>
        /// 获取对应列的DateTime值
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static DateTime GetReaderDataTime(this IDataReader obj, string name)
        {
            // For null or DBNull, a null string goes to Convert.ToDateTime, which returns
            // DateTime.MinValue. Other values are rendered with ToString and parsed back, so text
            // that does not parse throws.
            return Convert.ToDateTime((obj == null || obj[name] == null || obj[name] == DBNull.Value) ? null : obj[name].ToString());
        }
    }
}
