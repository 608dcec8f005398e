using System;
using System.Data.SqlClient;
using System.Collections;
using System.Data;

namespace FensaVo.Base.Mail
{
    public class SqlDbMailInfoStore : IMailInfoStore
    {
        private string m_connstr = string.Empty;

        public SqlDbMailInfoStore(string conn)
        {
            m_connstr = conn;
        }

        public void Add(MailInfo info)
        {
            string sql = "INSERT INTO MailSendQueue (mailfrom,mailto,fromdispname,senddate,subject,body,server,port,username,userpwd) VALUES(@mailfrom,@mailto,@fromdispname,@senddate,@subject,@body,@server,@port,@username,@userpwd)";
            SqlParameter pFrom = new SqlParameter("mailfrom", SqlDbType.VarChar);
            pFrom.Value = info.From;
            SqlParameter pTo = new SqlParameter("mailto", SqlDbType.VarChar);
            pTo.Value = info.To;
            SqlParameter pFromDispName = new SqlParameter("fromdispname", SqlDbType.NVarChar);
            pFromDispName.Value = info.FromDispName;
            SqlParameter pSubject = new SqlParameter("subject", SqlDbType.NVarChar);
            pSubject.Value = info.Subject;
            SqlParameter pBody = new SqlParameter("body", SqlDbType.NVarChar);
            pBody.Value = info.Body;
            SqlParameter pServer = new SqlParameter("server", SqlDbType.VarChar);
            pServer.Value = info.Server;
            SqlParameter pPort = new SqlParameter("port", SqlDbType.Int);
            pPort.Value = info.Port;
            SqlParameter pUsername = new SqlParameter("username", SqlDbType.VarChar);
            pUsername.Value = info.Username;
            SqlParameter pUserPwd = new SqlParameter("userpwd", SqlDbType.VarChar);
            pUserPwd.Value = info.UserPwd;
            SqlParameter pSendDate = new SqlParameter("senddate", SqlDbType.DateTime);
            pSendDate.Value = info.SendDate;
            SqlHelper.ExecuteNonQuery(m_connstr, CommandType.Text, sql, new SqlParameter[]{
                pFrom,pTo,pFromDispName,pSubject,pBody,pServer,pPort,pUsername,pUserPwd,pSendDate
            });
        }

        /// <summary>
        /// Takes the first row of the queue, deletes it by its id inside a transaction and returns
        /// it. Returns null when the queue is empty; when a step throws, the transaction is rolled
        /// back and the exception passed on.
        /// </summary>
        public MailInfo Get()
        {
            MailInfo info = null;
            // Without an ORDER BY, which row "top 1" picks is left to SQL Server. Callers must not
            // rely on first-in, first-out order.
            string sql = "select top 1 * from MailSendQueue";
            IDbTransaction trans = null;
            SqlDataReader reader = null;
            try
            {
                // The transaction opens its own connection here. The reader below opens a second
                // connection from the same string, so only the delete runs inside the transaction.
                trans = SqlHelper.StartTrans(m_connstr);
                //查询
                reader = SqlHelper.ExecuteReader(m_connstr, CommandType.Text, sql, new SqlParameter[0]);
                if (reader != null && reader.HasRows)
                {
                    if (reader.Read())
                    {
                        // The id read here is the key the delete below uses, so exactly the row
                        // that was read is removed.
                        long id = Convert.ToInt64(reader["id"]);
                        string from = Convert.ToString(reader["mailfrom"]);
                        string to = Convert.ToString(reader["mailto"]);
                        string fromdispname = Convert.ToString(reader["fromdispname"]);
                        string subject = Convert.ToString(reader["subject"]);
                        string body = Convert.ToString(reader["body"]);
                        string server = Convert.ToString(reader["server"]);
                        int port = Convert.ToInt32(reader["port"]);
                        string username = Convert.ToString(reader["username"]);
                        string userpwd = Convert.ToString(reader["userpwd"]);
                        DateTime senddate = Convert.ToDateTime(reader["senddate"]);
                        info = new MailInfo
                        {
                            Id=id,
                            From = from,
                            To = to,
                            FromDispName = fromdispname,
                            Subject = subject,
                            Body = body,
                            Server = server,
                            Port = port,
                            Username = username,
                            UserPwd = userpwd,
                            SendDate = senddate
                        };
                        //删除查询的数据
                        string delsql = "DELETE FROM MailSendQueue Where Id=@id";
                        SqlParameter pid = new SqlParameter("id", SqlDbType.BigInt);
                        pid.Value = info.Id;
                        // This delete must go through the transaction overload so that the Commit
                        // below covers it.
                        SqlHelper.ExecuteNonQuery(trans, CommandType.Text, delsql, new SqlParameter[] { 
                            pid
                        });

                        // Commit comes before the return, so a returned MailInfo always means its
                        // row has been deleted. The transaction's connection is closed with it.
                        SqlHelper.EndTrans(trans, true, true);
                        //返回查询的结果
                        return info;
                    }
                }
                // Nothing to take: end the empty transaction and close its connection.
                SqlHelper.EndTrans(trans, false, true);
            }
            catch
            {
                if (trans != null)
                {
                    // Rolling back undoes the delete. A row that failed to be taken therefore
                    // stays in the queue for the next call.
                    SqlHelper.EndTrans(trans, false, true);
                }
                throw;
            }
            finally
            {
                // The reader was opened with CommandBehavior.CloseConnection, so closing it also
                // closes the reader's connection.
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close();
                }
            }
            // Reached when the table has no rows or when Read returns false.
            return null;
        }

        /// <summary>
        /// Deletes by Id only; the other fields of info are ignored. An id with no matching row is
        /// not an error, and zero rows are affected.
        /// </summary>
        public void Remove(MailInfo info)
        {
            string delsql = "DELETE FROM MailSendQueue Where Id=@id";
            SqlParameter pid = new SqlParameter("id", SqlDbType.BigInt);
            pid.Value = info.Id;
            SqlHelper.ExecuteNonQuery(m_connstr, CommandType.Text, delsql, new SqlParameter[] { 
                pid
            });
        }

        /// <summary>
        /// Passes every queued row to cb, then clears the table if remove is true. cb may be null,
        /// in which case the rows are only read.
        /// </summary>
        public void Dump(Boolean remove,Action<MailInfo> cb)
        {
            string sql = "select id,mailfrom,mailto,fromdispname,senddate,subject,body,server,port,username,userpwd from MailSendQueue";
            long maxId = 0;
            SqlDataReader reader = SqlHelper.ExecuteReader(m_connstr, CommandType.Text, sql, new SqlParameter[0]);
            try
            {
                if (reader != null && reader.HasRows)
                {
                    while (reader.Read())
                    {
                        long id = Convert.ToInt64(reader["id"]);
                        maxId = Math.Max(maxId, id);
                        string from = Convert.ToString(reader["mailfrom"]);
                        string to = Convert.ToString(reader["mailto"]);
                        string fromdispname = Convert.ToString(reader["fromdispname"]);
                        string subject = Convert.ToString(reader["subject"]);
                        string body = Convert.ToString(reader["body"]);
                        string server = Convert.ToString(reader["server"]);
                        int port = Convert.ToInt32(reader["port"]);
                        string username = Convert.ToString(reader["username"]);
                        string userpwd = Convert.ToString(reader["userpwd"]);
                        DateTime senddate = Convert.ToDateTime(reader["senddate"]);
                        MailInfo info = new MailInfo
                        {
                            Id = id,
                            From = from,
                            To = to,
                            FromDispName = fromdispname,
                            Subject = subject,
                            Body = body,
                            Server = server,
                            Port = port,
                            Username = username,
                            UserPwd = userpwd,
                            SendDate = senddate
                        };
                        // cb runs while the reader, and so its connection, is still open. A slow
                        // callback keeps that connection busy for the whole loop.
                        if (cb != null)
                        {
                            cb(info);
                        }
                    }
                }
            }
            finally
            {
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close();
                }
            }
            // The delete runs only after the reader is closed. It removes the rows up to the
            // largest id handed to cb, so mail queued meanwhile stays for the next call.
            if (remove)//清除队列
            {
                sql = "DELETE FROM MailSendQueue Where Id<=@id";
                SqlParameter pid = new SqlParameter("id", SqlDbType.BigInt);
                pid.Value = maxId;
                SqlHelper.ExecuteNonQuery(m_connstr, CommandType.Text, sql, new SqlParameter[] { pid });
            }
        }

        /// <summary>
        /// A thin ADO.NET wrapper. Overloads that take a connection string open and close their own
        /// connection. Overloads that take a connection or a transaction leave it open for the
        /// caller.
        /// </summary>
        internal static class SqlHelper
        {
            /// <summary>
            /// None of the methods in this class read this field. Every method takes its connection
            /// string or connection as an argument.
            /// </summary>
            public static string ConneectionStr = "Data Source=203.0.113.10,9000;Initial Catalog=FensaVoDB;User ID=sa;Password=<password>;Network Library=dbmssocn;Packet Size=4096;" + "Context Connection=False";

            //Hashtable to store cached parameters
            //存储sql参数的哈希表
            private static Hashtable parmCache = Hashtable.Synchronized(new Hashtable());

            //insert update delete
            /// <summary>
            ///ExecuteNonQuery 
            ///支持连接字符串。执行Insert、Update、Delete语句的方法，
            ///使用参数，返回一个受影响的行数
            /// </summary>
            /// <param name="connectionString">数据连接字符串</param>
            /// <param name="cmdType">命令类型（存储过程，命令文本，其它.）</param>
            /// <param name="cmdText">存储过程名称或者sql命令语句</param>
            /// <param name="commandParameters">执行命令所用参数的集合</param>
            /// <returns></returns>
            internal static int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
            {

                // The command is not disposed here. Only the connection is closed by the using
                // block.
                SqlCommand cmd = new SqlCommand();

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    //通过PrePareCommand方法将参数逐个加入到SqlCommand的参数集合中
                    PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                    //调用SqlCommand的ExecuteNonQuery方法，通过SqlCommand执行增删改，返回受影响的行数
                    int val = cmd.ExecuteNonQuery();
                    // Clearing the parameters detaches the SqlParameter objects from this command.
                    // A SqlParameter can belong to only one parameter collection at a time, so
                    // without this the caller could not reuse them.
                    cmd.Parameters.Clear();
                    return val;
                }
            }

            /// <summary>
            /// 以一个已经存在的数据库连接传入方法
            /// ExecuteNonQuery 
            /// 支持数据库连接，执行Insert、Update、Delete语句的方法，
            /// 使用参数，返回一个受影响的行数
            /// </summary>
            /// <param name="connection">数据库连接</param>
            /// <param name="cmdType">命令类型（存储过程、命令文本，或其它）</param>
            /// <param name="cmdText">存储过程名称或命令（SQL）文本</param>
            /// <param name="commandParameters">执行命令所用参数的集合</param>
            /// <returns></returns>
            internal static int ExecuteNonQuery(SqlConnection connection, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
            {
                // The caller owns the connection. PrepareCommand opens it if it is closed, and it
                // is left open afterwards.
                SqlCommand cmd = new SqlCommand();
                //通过PrePareCommand方法将参数逐个加入到SqlCommand的参数集合中
                PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
                int val = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return val;
            }

            /// <summary>
            /// Execute a SqlCommand (that returns no resultset) using an existing SQL Transaction 
            /// 使用一个现有的SQL事务，来执行Insert、Update、Delete语句的方法
            /// 使用参数，返回一个受影响的行数
            /// </summary>
            /// <param name="trans">一个现有的事物</param>
            /// <param name="cmdType">命令类型（存储过程，命令文本，其它.）</param>
            /// <param name="cmdText">存储过程名称或者sql命令语句</param>
            /// <param name="commandParameters">执行命令所用参数的集合</param>
            /// <returns></returns>
            internal static int ExecuteNonQuery(IDbTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
            {
                // The command is created on the transaction's own connection. SqlClient rejects a
                // command whose connection differs from its transaction's connection.
                IDbCommand cmd = trans.Connection.CreateCommand();

                PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, commandParameters);
                int val = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return val;
            }

            ///<summary>
            ///开启事务
            ///</summary>
            ///<param name="strconn">连接字符串</param>
            ///<returns>事务</returns>
            internal static IDbTransaction StartTrans(string strconn)
            {
                // On success the returned transaction holds an open connection. The caller must
                // end it with Commit or Rollback and then close trans.Connection, for example
                // through EndTrans with closeConn true.
                SqlConnection conn = null;
                try
                {
                    conn = new SqlConnection(strconn);//建立数据库连接对象
                    conn.Open();//打开数据库连接
                    // Open either succeeds or throws, so the null return below is reached only if
                    // the state is not Open right after a successful Open.
                    if (conn.State == ConnectionState.Open)//如果连接建立成功
                    {
                        //开始事务
                        return conn.BeginTransaction();
                    }
                }
                catch
                {
                    if (conn != null)
                    {
                        conn.Close();
                    }
                    // The connection is closed before rethrowing, so a failed start does not leak
                    // an open connection.
                    throw;
                }
                return null;
            }

            /// <summary>
            /// 结束事务
            /// </summary>
            /// <param name="trans">待提交/回退的事物</param>
            /// <param name="submit">事物的操作：true提交，false回滚</param>
            /// <param name="closeConn">是否关闭事务关联的连接对象</param>
            internal static void EndTrans(IDbTransaction trans, Boolean submit, Boolean closeConn)
            {
                if (trans == null)
                {
                    return;
                }
                // The connection is captured first because SqlTransaction.Connection becomes null
                // after Commit or Rollback. The Close in the finally block needs this saved
                // reference.
                IDbConnection connection = trans.Connection;
                try
                {

                    //提交事务
                    if (submit)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        //回滚事务
                        trans.Rollback();
                    }
                }
                finally
                {
                    if (trans != null)
                    {
                        // Disposing runs whether or not Commit or Rollback threw.
                        trans.Dispose();
                    }
                    if (closeConn)
                    {
                        // The connection is closed only on request, so a caller can keep using it
                        // for further work.
                        connection.Close();
                    }

                }
            }

            /// <summary>
            /// Create and prepare a SqlCommand, and call ExecuteReader with the appropriate CommandBehavior.
            /// 支持连接字符串，返回一个sqldatareader对象
            /// 使用参数，通过PrePareCommand方法将参数逐个加入SqlCommand的参数集合中，
            /// </summary>
            internal static SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
            {
                // The connection is not in a using block on purpose. It has to outlive this
                // method, because the returned reader still reads through it.
                SqlCommand cmd = new SqlCommand();

                //创建一个数据库连接对象
                SqlConnection conn = new SqlConnection(connectionString);

                try
                {
                    //这是个私有方法，后面有定义，通过它来创建SqlCommand对象
                    PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                    // CloseConnection ties the connection's lifetime to the reader. The caller
                    // must close or dispose the reader, or the connection stays open.
                    SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    cmd.Parameters.Clear();
                    return rdr;
                }
                catch
                {
                    //抛出异常
                    conn.Close();
                    // On failure no reader exists to close the connection, so it is closed here
                    // before rethrowing.
                    throw;
                }

            }

            /// <summary>
            /// Create and prepare a SqlCommand, and call ExecuteReader.
            /// 支持数据库连接，返回一个sqldatareader对象
            /// 使用参数，通过PrePareCommand方法将参数逐个加入SqlCommand的参数集合中，
            /// </summary>
            internal static SqlDataReader ExecuteReader(SqlConnection conn, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
            {
                // Unlike the overload above, this reader does not close conn when it is closed.
                // The caller keeps ownership of the connection.
                if (conn == null) throw new ArgumentNullException("conn");
                using (SqlCommand cmd = new SqlCommand())
                {
                    try
                    {
                        //这是个私有方法，后面有定义，通过它来创建SqlCommand对象
                        PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                        SqlDataReader rdr = cmd.ExecuteReader();
                        cmd.Parameters.Clear();
                        return rdr;
                    }
                    catch
                    {
                        //抛出异常
                        throw;
                    }
                }
            }

            /// <summary>
            /// Execute a SqlCommand that returns the first column of the first record against the database specified in the connection string 
            /// using the provided parameters.
            /// 执行一个SqlCommand，返回第一行第一列的值
            /// </summary>
            /// <remarks>
            /// e.g.:
            ///  Object val = ExecuteScalar(connString, CommandType.StoredProcedure, "PublishOrders", new SqlParameter("@prodid", 24));
            /// </remarks>
            internal static object ExecuteScalar(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
            {
                // The connection is closed when the using block exits, so the scalar is returned
                // only after the connection has been released.
                SqlCommand cmd = new SqlCommand();

                //如果执行失败，抛出异常
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                    object val = cmd.ExecuteScalar();
                    cmd.Parameters.Clear();
                    return val;
                }
            }

            /// <summary>
            /// 该方法执行命令，返回第一行第一列的值
            /// Execute a SqlCommand that returns the first column of the first record against an existing database connection 
            /// using the provided parameters.
            /// </summary>
            /// <remarks>
            /// e.g.:  
            ///  Object val = ExecuteScalar(connString, CommandType.StoredProcedure, "PublishOrders", new SqlParameter("@prodid", 24));
            /// </remarks>
            internal static object ExecuteScalar(SqlConnection connection, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
            {

                SqlCommand cmd = new SqlCommand();
                //将参数值赋给命令参数
                //该方法主要是为了给SqlCommand参数赋值
                PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
                //执行命令
                object val = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return val;

            }

            /// <summary>
            /// Execute a SqlCommand that returns the first column of the first record against an existing database transaction 
            /// using the provided parameters.
            /// </summary>
            /// <remarks>
            /// e.g.:  
            ///  Object val = ExecuteScalar(connString, CommandType.StoredProcedure, "PublishOrders", new SqlParameter("@prodid", 24));
            /// </remarks>
            internal static object ExecuteScalar(IDbTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
            {
                // The command is created on the transaction's connection so that it is enlisted in
                // trans.
                IDbCommand cmd = trans.Connection.CreateCommand();

                //将参数值赋给命令参数
                //该方法主要是为了给SqlCommand参数赋值
                PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, commandParameters);
                //执行命令
                object val = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return val;

            }

            /// <summary>
            /// 通过sql通过来判断数据是否存在的方法(sql)
            /// </summary>
            /// <param name="connStr">连接字符串</param>
            /// <param name="sql">Sql</param>
            /// <param name="ps">参数列表</param>
            /// <returns>true表示存在，false表示不存在</returns>
            internal static Boolean Exists(string connStr, string sql, params SqlParameter[] ps)
            {
                // Expects the SQL to return a single int, such as COUNT(*). No row gives null and
                // returns false. A zero count also returns false.
                SqlCommand cmd = new SqlCommand();
                //如果执行的过程中有问题抛出异常
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    PrepareCommand(cmd, conn, null, CommandType.Text, sql, ps);
                    object val = cmd.ExecuteScalar();
                    cmd.Parameters.Clear();
                    if (val == null)
                    {
                        return false;
                    }
                    // This is an unboxing cast, so the scalar must be exactly Int32. A bigint or
                    // decimal result throws InvalidCastException.
                    if ((int)val == 0)
                    {
                        return false;
                    }
                    return true;
                }
            }

            /// <summary>
            /// 缓存参数的方法
            /// Add parameter array to the cache
            /// </summary>
            /// <param name="cacheKey">Key to the parameter cache</param>
            /// <param name="cmdParms">an array of SqlParamters to be cached</param>
            internal static void CacheParameters(string cacheKey, params SqlParameter[] commandParameters)
            {
                // The Hashtable is wrapped by Hashtable.Synchronized, so concurrent writers are
                // serialized. Adding under an existing key replaces the earlier array.
                parmCache[cacheKey] = commandParameters;
            }

            /// <summary>
            /// 检索缓存参数的方法
            /// Retrieve cached parameters
            /// </summary>
            /// <param name="cacheKey">key used to lookup parameters</param>
            /// <returns>Cached SqlParamters array</returns>
            internal static SqlParameter[] GetCachedParameters(string cacheKey)
            {
                // Returns null for an unknown key. Otherwise it returns fresh clones of the cached
                // parameters.
                SqlParameter[] cachedParms = (SqlParameter[])parmCache[cacheKey];
                if (cachedParms == null)
                    return null;
                //new一个新值
                SqlParameter[] clonedParms = new SqlParameter[cachedParms.Length];
                //重新复制一份
                for (int i = 0, j = cachedParms.Length; i < j; i++)
                    clonedParms[i] = (SqlParameter)((ICloneable)cachedParms[i]).Clone();
                // Clones are returned because the same SqlParameter object cannot be added to two
                // commands. Handing out the cached instances would make a second use fail.
                return clonedParms;
            }

            /// <summary>
            /// PrepareCommand方法，对SqlCammand对象设置一些属性 
            /// Prepare a command for execution 
            /// </summary>
            /// <param name="cmd">SqlCommand object</param>
            /// <param name="conn">SqlConnection object</param>
            /// <param name="trans">SqlTransaction object</param>
            /// <param name="cmdType">Cmd type e.g. stored procedure or text</param>
            /// <param name="cmdText">Command text, e.g. Select * from Products</param>
            /// <param name="cmdParms">SqlParameters to use in the command</param>
            private static void PrepareCommand(IDbCommand cmd, IDbConnection conn, IDbTransaction trans, CommandType cmdType, string cmdText, IDbDataParameter[] cmdParms)
            {
                //判断数据库连接状态
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                // PrepareCommand opens conn if needed but never closes it. Closing the connection
                // stays with the caller or the using block.
                cmd.Connection = conn;
                cmd.CommandText = cmdText;

                //判断是否需要事物处理
                if (trans != null)
                {
                    // The transaction is set only when one is given. Commands built without one
                    // run in autocommit mode.
                    cmd.Transaction = trans;
                }
                cmd.CommandType = cmdType;
                // A null parameter array is allowed and adds nothing. Names are matched to the @
                // placeholders in cmdText, so "mailfrom" binds to @mailfrom.
                if (cmdParms != null)
                {
                    foreach (IDbDataParameter parm in cmdParms)
                    {
                        cmd.Parameters.Add(parm);
                    }
                }
            }

        }
    }
}
