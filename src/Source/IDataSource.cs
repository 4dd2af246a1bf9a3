using System;
using System.Data;
using System.Data.Common;

namespace RENVILIN.Data.Source
{
    /// <summary>
    /// 数据源
    /// </summary>
    public abstract class IDataSource : IDisposable
    {
        /// <summary>
        /// 事物隔离级别
        /// </summary>
        protected IsolationLevel IsolationLevel = IsolationLevel.ReadCommitted;

        /// <summary>
        /// 数据库连接
        /// </summary>
        protected DbConnection Connection;

        /// <summary>
        /// 数据库命令
        /// </summary>
        protected DbCommand Command;

        /// <summary>
        /// 事物
        /// </summary>
        protected DbTransaction Transaction;

        #region 属性
        /// <summary>
        /// 连接字符
        /// </summary>
        public string ConnectionString => Connection?.ConnectionString;

        /// <summary>
        /// 默认数据库
        /// </summary>
        public string defaultDB { get => Connection?.Database; set { } }

        /// <summary>
        /// 连接超时时间
        /// </summary>
        public int ConnectionTimeout => Connection.ConnectionTimeout;

        /// <summary>
        /// 执行超时时间
        /// </summary>
        public int CommandTimeout
        {
            get
            {
                // Reports 0 until Open has created a command.
                return Command?.CommandTimeout ?? 0;
            }
            set
            {
                // Setting the timeout before Open is silently ignored, so it must be set after the
                // connection is opened.
                if (Command == null)
                {
                    return;
                }
                Command.CommandTimeout = value;
            }
        }

        /// <summary>
        /// 命令执行文本
        /// </summary>
        public string CommandText
        {
            get => Command?.CommandText;
            set
            {
                // Unlike the getter, this setter dereferences Command directly and so throws if
                // called before Open.
                Command.CommandType = CommandType.Text;
                // Assigning new text always discards previously added parameters, so add
                // parameters after setting CommandText, not before.
                Command?.Parameters?.Clear();
                Command.CommandText = value;
            }
        }

        /// <summary>
        /// 命令类型
        /// </summary>
        public CommandType CommandType
        {
            get { return Command.CommandType; }
            set { Command.CommandType = value; }
        }
        #endregion

        /// <summary>
        /// 打开数据库
        /// </summary>
        public abstract void Open(string address, string user, string password, string database, int timeout);

        /// <summary>
        /// 添加指令参数
        /// </summary>
        /// <param name="name">参数名称</param>
        /// <param name="value">参数值</param>
        /// <param name="type"></param>
        /// <param name="direction"></param>
        /// <param name="Precision"></param>
        /// <param name="Scale"></param>
        public abstract void addParameter(string name, object value, DbType type, ParameterDirection direction = ParameterDirection.Input, int Precision = -1, int Scale = -1);

        /// <summary>
        /// 添加指令参数
        /// </summary>
        /// <param name="name">参数名称</param>
        /// <param name="value">参数值</param>
        /// <param name="size">长度</param>
        /// <param name="direction">输入方向</param>
        /// <param name="type">类型</param>
        public abstract void addParameter(string name, string value, int size, ParameterDirection direction = ParameterDirection.Input, SqlDbType type = SqlDbType.VarChar);

        /// <summary>
        /// 添加指令参数
        /// </summary>
        /// <param name="name">参数名称</param>
        /// <param name="value">参数值</param>
        /// <param name="type"></param>
        /// <param name="direction"></param>
        /// <param name="Precision"></param>
        /// <param name="Scale"></param>
        public abstract void addParameter(string name, object value, SqlDbType type = SqlDbType.VarChar, ParameterDirection direction = ParameterDirection.Input, int Precision = -1, int Scale = -1);

        /// <summary>
        /// 关闭数据库
        /// </summary>
        public void Close()
        {
            Connection.Close();
        }

        /// <summary>
        /// 执行非查询指令
        /// </summary>
        /// <param name="isClearParameters">是否清除参数</param>
        /// <returns>返回影响行数</returns>
        public int ExecuteNonQuery(bool isClearParameters = false)
        {
            // Parameters are kept by default so output parameters can still be read with
            // getParameter after execution.
            int i = Command.ExecuteNonQuery();
            if (isClearParameters)
            {
                Command?.Parameters?.Clear();
            }
            return i;
        }

        /// <summary>
        /// 执行查询指令
        /// </summary>
        /// <param name="isClearParameters">是否清除参数</param>
        /// <returns>返回首行首列的值</returns>
        public object ExecuteScalar(bool isClearParameters = false)
        {
            object i = Command.ExecuteScalar();
            if (isClearParameters)
            {
                Command?.Parameters?.Clear();
            }
            return i;
        }

        /// <summary>
        /// 执行一条文本指令
        /// </summary>
        /// <param name="CommonText"></param>
        /// <returns></returns>
        public object ExecuteScalar(string CommonText, bool isClearParameters = false)
        {
            // Unlike the CommandText setter, this overload keeps the existing parameters, so any
            // parameters added beforehand apply to this text.
            Command.CommandText = CommonText;
            Command.CommandType = CommandType.Text;
            object i = Command.ExecuteScalar();
            if (isClearParameters)
            {
                Command?.Parameters?.Clear();
            }
            return i;
        }

        /// <summary>
        /// 执行查询指令
        /// </summary>
        /// <param name="isClearParameters">是否清除参数</param>
        /// <returns>返回数据集</returns>
        public DbDataReader ExecuteReader(bool isClearParameters = false)
        {
            // Clearing parameters while the reader is still open is allowed; output parameter
            // values are not available until the reader is closed.
            DbDataReader i = Command.ExecuteReader();
            if (isClearParameters)
            {
                Command?.Parameters?.Clear();
            }
            return i;
        }

        /// <summary>
        /// 清除参数
        /// </summary>
        /// <returns></returns>
        public void ClearParameters()
        {
            Command?.Parameters?.Clear();
        }

        /// <summary>
        /// 获取参数值
        /// </summary>
        /// <param name="name">参数名称</param>
        /// <returns>参数值</returns>
        public object getParameter(string name)
        {
            // The indexer on the parameter collection throws for an unknown name rather than
            // returning null; only a missing Command yields null here.
            return Command?.Parameters[name]?.Value;
        }


        #region 事务相关
        /// <summary>
        /// 开启事物
        /// </summary>
        public void BeginTransaction()
        {
            // The transaction is attached only to the shared Command, so commands created
            // elsewhere on this connection do not join it. It runs at the IsolationLevel field.
            Command.Transaction = Connection.BeginTransaction(IsolationLevel);
        }

        /// <summary>
        /// 提交事物
        /// </summary>
        public void CommitTransaction()
        {
            // The transaction stays attached to Command after commit or rollback; BeginTransaction
            // must be called again before the next unit of work.
            Command.Transaction.Commit();
        }

        /// <summary>
        /// 事物回滚
        /// </summary>
        public void RollBackTransaction()
        {
            Command.Transaction.Rollback();
        }
        #endregion

        /// <summary>
        /// 释放连接
        /// </summary>
        public void Dispose()
        {
            // The using block disposes Connection after the transaction and command, so those are
            // released before the connection closes.
            using (Connection)
            {
                Command?.Transaction?.Dispose();
                Command?.Dispose();
            }
            GC.Collect();
        }
    }


}
