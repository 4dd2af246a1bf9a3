/*
 * SQL Server data source that builds SqlParameters onto the shared Command and opens connections
 * with a caller-side timeout. Both open methods run SqlConnection.Open on a background thread that
 * writes the Connection and Command fields. The caller polls until the thread ends or the timeout
 * passes, then decides success from the connection state. A lock on the local builder object
 * coordinates the two sides, so a connection that opens after the caller has given up is disposed
 * by the thread itself. Open or OpenLocation must succeed before addParameter, because Command
 * only exists afterwards.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;

namespace RENVILIN.Data.Source
{
    /// <summary>
    /// 操作:MSsql服务器
    /// </summary>
    public class MSsqlSource : IDataSource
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
        public override void addParameter(string name, object value, DbType type, ParameterDirection direction = ParameterDirection.Input, int Precision = -1, int Scale = -1)
        {
            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = name;
            // Null becomes DBNull.Value so the provider sends SQL NULL for the parameter.
            if (value == null)
            {
                parameter.Value = DBNull.Value;

            }
            else
            {
                parameter.Value = value;
            }
            parameter.Direction = direction;
            parameter.DbType = type;
            // -1 is the default and leaves the provider's precision alone. The byte cast keeps
            // only the low byte, so a value such as 256 becomes 0.
            if (Precision >= 0)
            {
                parameter.Precision = (byte)Precision;
            }
            if (Scale >= 0)
            {
                parameter.Scale = (byte)Scale;
            }
            parameter.IsNullable = true;
            // The parameter stays on the shared Command until CommandText is set, ClearParameters
            // runs, or an Execute call passes isClearParameters true.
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
            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = name;
            // Null again maps to DBNull.Value, so SQL NULL is sent.
            parameter.Value = value == null ? DBNull.Value : (object)value;
            parameter.Direction = direction;
            // Size sets the declared length of the parameter, which matters for variable-length
            // types such as the default VarChar.
            parameter.Size = size;
            parameter.SqlDbType = type;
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
        public override void addParameter(string name, object value, SqlDbType type = SqlDbType.VarChar, ParameterDirection direction = ParameterDirection.Input, int Precision = -1, int Scale = -1)
        {
            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = name;
            if (value == null)
            {
                parameter.Value = DBNull.Value;

            }
            else
            {
                parameter.Value = value;
            }
            parameter.Direction = direction;
            parameter.SqlDbType = type;
            // Precision and Scale follow the same -1 rule and byte cast as the DbType overload.
            if (Precision >= 0)
            {
                parameter.Precision = (byte)Precision;
            }
            if (Scale >= 0)
            {
                parameter.Scale = (byte)Scale;
            }
            parameter.IsNullable = true;
            Command.Parameters.Add(parameter);
        }

        /// <summary>
        /// 连接本地的sqlserver
        /// </summary>
        /// <param name="database">数据库</param>
        /// <param name="timeout">超时时间</param>
        public void OpenLocation(string database, int timeout = 10)
        {
            // "." with IntegratedSecurity targets the default instance on this machine under the
            // current Windows account.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = ".",
                IntegratedSecurity = true,
                InitialCatalog = database
            };
            Stopwatch sw = new Stopwatch();
            string message = null;
            bool abandoned = false;
            // Opening on a separate thread lets the caller stop waiting after the timeout even
            // while SqlConnection.Open is still blocked.
            Thread thread = new Thread(() =>
            {
                try
                {
                    // The stopwatch starts inside the thread, so ElapsedMilliseconds stays 0 until
                    // the thread runs and the wait loop keeps going.
                    sw.Start();
                    SqlConnection connection = new SqlConnection(builder.ConnectionString);
                    Connection = connection;
                    connection.Open();
                    Command = Connection.CreateCommand();
                    // The same lock guards the caller's state check, so either the caller sees the
                    // connection Open and keeps it, or this thread sees abandoned and disposes it.
                    lock (builder)
                    {
                        // The wait has already given up on this open, so nobody else will release it.
                        if (abandoned)
                        {
                            connection.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are stored as the outer message plus the inner message, joined by a
                    // comma, for the caller to rethrow.
                    message = ex.Message + "," + (ex.InnerException == null ? "" : ex.InnerException.Message);
                }
            })
            {
                // As a background thread, an open that never returns does not keep the process
                // alive.
                IsBackground = true,
            };
            thread.Start();
            // Join(1) returns true as soon as the thread ends, whether it succeeded or failed.
            // With timeout 10, the caller waits at most about 10000 ms as measured from the
            // thread's start.
            while (timeout * 1000 >= sw.ElapsedMilliseconds)
            {
                if (thread.Join(1))
                {
                    break;
                }
            }
            // Connection may still be null if the thread has not reached its assignment when the
            // wait ends; an open that is not done by now is abandoned and released when it ends.
            lock (builder)
            {
                // Connection is null if the thread never reached its assignment, and not Open if
                // the open failed or is still running. Either case counts as abandoned.
                abandoned = Connection?.State != ConnectionState.Open;
            }
            if (abandoned)
            {
                // With no stored message the thread neither finished nor failed in time, so this
                // is a timeout. Otherwise the stored failure text is rethrown.
                if (string.IsNullOrEmpty(message))
                {
                    throw new TimeoutException("超时时间已到，无法连接到数据，请检查参数是否正确");
                }
                throw new Exception(message);
            }
        }

        /// <summary>
        /// 打开数据库
        /// </summary>
        /// <param name="address"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="database"></param>
        /// <param name="timeout"></param>
        public override void Open(string address, string user, string password, string database, int timeout)
        {
            // Uses SQL Server login with user and password instead of integrated security. The
            // rest follows the same threaded, timed open as OpenLocation.
            var builder = new SqlConnectionStringBuilder
            {
                InitialCatalog = database,
                DataSource = address,
                UserID = user,
                Password = password
            };
            Stopwatch sw = new Stopwatch();
            string message = null;
            bool abandoned = false;
            Thread thread = new Thread(() =>
            {
                try
                {
                    sw.Start();
                    SqlConnection connection = new SqlConnection(builder.ConnectionString);
                    Connection = connection;
                    connection.Open();
                    Command = Connection.CreateCommand();
                    lock (builder)
                    {
                        // The wait has already given up on this open, so nobody else will release it.
                        if (abandoned)
                        {
                            connection.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    message = ex.Message + "," + (ex.InnerException == null ? "" : ex.InnerException.Message);
                }
            })
            {
                IsBackground = true,
            };
            thread.Start();
            // With timeout 0, the loop still runs while elapsed time is 0 ms, so it gives the
            // thread only a moment.
            while (timeout * 1000 >= sw.ElapsedMilliseconds)
            {
                if (thread.Join(1))
                {
                    break;
                }
            }
            lock (builder)
            {
                // Same decision as in OpenLocation: anything other than an Open connection is
                // treated as a failure.
                abandoned = Connection?.State != ConnectionState.Open;
            }
            if (abandoned)
            {
                if (string.IsNullOrEmpty(message))
                {
                    throw new TimeoutException("超时时间已到，无法连接到数据，请检查参数是否正确");
                }
                throw new Exception(message);
            }
        }
    }
}
