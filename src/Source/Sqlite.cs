/*
 * SQLite data source that opens a file-based connection and adds SQLiteParameters to the shared
 * Command. Open uses only the address and ignores user, password, database and timeout. The
 * connection has pooling off, WAL journaling and a busy timeout. The parameter overloads set name,
 * value, direction and nullability, but Precision and Scale are never used. Both SqlDbType
 * overloads always send DbType.String. Open must run first, because it creates the Command that
 * the parameters go into.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace RENVILIN.Data.Source
{
    /// <summary>
    /// sqlite
    /// </summary>
    public class Sqlite : IDataSource, IDisposable
    {
        /// <summary>
        /// 添加指令参数
        /// </summary>
        /// <param name="name">参数名称</param>
        /// <param name="value">参数值</param>
        /// <param name="type"></param>
        /// <param name="direction"></param>
        /// <param name="Precision"></param>
        /// <param name="Scale"></param>
        public override void addParameter(string name, object value, DbType type = DbType.String, ParameterDirection direction = ParameterDirection.Input, int Precision = -1, int Scale = -1)
        {
            // The value is passed as given. Unlike the SQL Server source, null is not mapped to
            // DBNull.Value.
            var parameter = new SQLiteParameter()
            {
                IsNullable = true,
                ParameterName = name,
                Value = value,
                DbType = type,
                Direction = direction,
            };
            Command.Parameters.Add(parameter);
        }

        /// <summary>
        /// 添加指令参数
        /// </summary>
        /// <param name="name">参数名称</param>
        /// <param name="value">参数值</param>
        /// <param name="type"></param>
        /// <param name="direction"></param>
        /// <param name="Precision"></param>
        /// <param name="Scale"></param>
        public override void addParameter(string name, object value, SqlDbType type, ParameterDirection direction = ParameterDirection.Input, int Precision = -1, int Scale = -1)
        {
            // The SqlDbType argument is ignored and the parameter is always typed String.
            var parameter = new SQLiteParameter()
            {
                IsNullable = true,
                ParameterName = name,
                DbType = DbType.String,
                Value = value,
                Direction = direction
            };
            Command.Parameters.Add(parameter);
        }

        /// <summary>
        /// 添加指令参数
        /// </summary>
        /// <param name="name">参数名称</param>
        /// <param name="value">参数值</param>
        /// <param name="size">长度</param>
        /// <param name="direction">输入方向</param>
        /// <param name="type">类型</param>
        public override void addParameter(string name, string value, int size, ParameterDirection direction = ParameterDirection.Input, SqlDbType type = SqlDbType.VarChar)
        {
            // Size is kept, but the type argument is ignored and DbType is always String.
            var parameter = new SQLiteParameter()
            {
                IsNullable = true,
                ParameterName = name,
                DbType = DbType.String,
                Value = value,
                Size = size,
                Direction = direction
            };
            Command.Parameters.Add(parameter);
        }

        /// <summary>
        /// 打开数据
        /// </summary>
        /// <param name="address">地址</param>
        /// <param name="user">账号</param>
        /// <param name="password">密码</param>
        /// <param name="database">数据库</param>
        /// <param name="timeout">超时时间</param>
        public override void Open(string address, string user, string password, string database, int timeout)
        {
            // The address is the SQLite data source. Pooling is off, so each Open creates a new
            // connection. WAL lets readers continue while a writer commits. BusyTimeout of 20 *
            // 1000 means waiting up to 20000 ms on a locked database before a busy error.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = address,
                Version = 3,
                Pooling = false,
                JournalMode = SQLiteJournalModeEnum.Wal,
                SyncMode = SynchronizationModes.Normal,
                BusyTimeout = 20 * 1000
            };
            Connection = new SQLiteConnection(builder.ConnectionString);
            // Unlike the SQL Server source, the open runs synchronously on the calling thread
            // without a watchdog.
            Connection.Open();
            // Command is created only after the connection is open. It is the Command that
            // addParameter and the Execute methods use.
            Command = Connection.CreateCommand();
        }
    }
}
