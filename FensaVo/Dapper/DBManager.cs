using System;



namespace Dapper
{
    /// <summary>
    /// Wraps Dapper calls on one connection, opening it before each call and closing it after,
    /// also when the call throws. A call given a transaction runs on its already open connection
    /// and leaves it open. The caller owns the connection; this class only opens and closes it,
    /// never disposes it.
    /// </summary>
    public class DBManager
    {
        /// <summary>
        /// Each call without a transaction opens this connection, so it has to be closed when such
        /// a call starts, and calls on one instance must not overlap.
        /// </summary>
        public System.Data.IDbConnection connection = null;

        public DBManager(System.Data.IDbConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Purge the query cache
        /// </summary>
        public void PurgeQueryCache()
        {
            // Dapper's query cache is static, so this clears it for every connection in the
            // process, not only this one.
            SqlMapper.PurgeQueryCache();
        }

        /// <summary>
        /// Execute a command that returns no resultset
        /// </summary>
        /// <param name="param">The parameters to use for this command</param>
        public int Execute(string sql, object param)
        {

            connection.Open();
            try
            {
                // If param is a list of objects, Dapper runs the command once per element and
                // returns the summed count.
                return SqlMapper.Execute(connection, sql, param);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Execute a command that returns no resultset
        /// </summary>
        /// <param name="param">The parameters to use for this command</param>
        /// <param name="transaction">The transaction to use for this command</param>
        /// <param name="commandTimeout">Number of seconds before command execution timeout</param>
        /// <param name="commandType">Is it a stored proc or a batch?</param>
        public int Execute(string sql, object param, System.Data.IDbTransaction transaction, int? commandTimeout, System.Data.CommandType? commandType)
        {
            // A transaction's connection is already open and stays open for its owner.
            if (transaction == null)
                connection.Open();
            try
            {
                return SqlMapper.Execute(connection, sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                if (transaction == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Return a list of dynamic objects, reader is closed after the call
        /// </summary>
        /// <param name="param">The parameters to use for this command</param>
        public System.Collections.Generic.IEnumerable<T> Query<T>(string sql, object param)
        {
            connection.Open();
            try
            {
                // Dapper buffers by default, so all rows are in memory before Close runs.
                return SqlMapper.Query<T>(connection, sql, param);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Executes a query, returning the data typed as per T
        /// </summary>
        /// <typeparam name="T">The type to return, a sequence of these is returned.</typeparam>
        /// <param name="param">The parameters to use for this command</param>
        /// <param name="transaction">The transaction to use for this command</param>
        /// <param name="buffered">Should the data be buffered before returning?</param>
        /// <param name="commandTimeout">Number of seconds before command execution timeout</param>
        /// <param name="commandType">Is it a stored proc or a batch?</param>
        /// <returns>A sequence of data of <typeparamref name="T"/></returns>
        public System.Collections.Generic.IEnumerable<T> Query<T>(string sql, object param, bool buffered, System.Data.IDbTransaction transaction, int? commandTimeout, System.Data.CommandType? commandType)
        {
            if (transaction == null)
                connection.Open();
            try
            {
                return SqlMapper.Query<T>(connection, sql, param, transaction, buffered, commandTimeout, commandType);
            }
            finally
            {
                // Close runs before the caller enumerates the result, so the rows must already be
                // read by then; with buffered false they are not.
                if (transaction == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Maps a query to objects
        /// </summary>
        /// <typeparam name="TFirst">The first type in the recordset</typeparam>
        /// <typeparam name="TSecond">The second type in the recordset</typeparam>
        /// <typeparam name="TReturn">The return type</typeparam>
        /// <param name="sql">The SQL to execute</param>
        /// <param name="map">The function to map row types to the return type</param>
        /// <param name="param">The parameters to use for the query</param>
        /// <param name="transaction">The transaction to use for the query</param>
        /// <param name="buffered">Whether to buffer results in memory</param>
        /// <param name="splitOn">The field we should split and read the second object from (default: id)</param>
        /// <param name="commandTimeout">Number of seconds before command execution timeout</param>
        /// <param name="commandType">Is it a stored proc or a batch?</param>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerable<TReturn> Query<TFirst, TSecond, TReturn>(
            string sql, Func<TFirst, TSecond, TReturn> map, object param, System.Data.IDbTransaction transaction, 
            bool buffered, string splitOn, int? commandTimeout, System.Data.CommandType? commandType)
        {


            if (transaction == null)
                connection.Open();
            try
            {
                // splitOn names the column where the second type's fields begin; map runs once per
                // row to join the two objects.
                return SqlMapper.Query<TFirst, TSecond, TReturn>(connection, sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                if (transaction == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Perform a multi mapping query with 3 input types. This returns a single type.
        /// </summary>
        /// <typeparam name="TFirst">The first type in the recordset</typeparam>
        /// <typeparam name="TSecond">The second type in the recordset</typeparam>
        /// <typeparam name="TThird">The third type in the recordset</typeparam>
        /// <typeparam name="TReturn">The return type</typeparam>
        /// <param name="sql">The SQL to execute for this query</param>
        /// <param name="map">The function to map row types to the return type</param>
        /// <param name="param">The parameters to use for this query</param>
        /// <param name="transaction">The transaction to use for this query</param>
        /// <param name="buffered">Whether to buffer the results in memory</param>
        /// <param name="splitOn">The field we should split and read the second object from (default: id)</param>
        /// <param name="commandTimeout">Number of seconds before command execution timeout</param>
        /// <param name="commandType">Is it a stored proc or a batch?</param>
        public System.Collections.Generic.IEnumerable<TReturn> Query<TFirst, TSecond, TThird, TReturn>(
            string sql, Func<TFirst, TSecond, TThird, TReturn> map, object param, System.Data.IDbTransaction transaction, bool buffered, string splitOn, int? commandTimeout, System.Data.CommandType? commandType)
        {

            if (transaction == null)
                connection.Open();
            try
            {
                // With three types, splitOn lists two split columns separated by commas, for
                // example "Id,Id".
                return SqlMapper.Query<TFirst, TSecond, TThird, TReturn>(connection, sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                if (transaction == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Perform a multi mapping query with 4 input types. This returns a single type.
        /// </summary>
        /// <typeparam name="TFirst">The first type in the recordset</typeparam>
        /// <typeparam name="TSecond">The second type in the recordset</typeparam>
        /// <typeparam name="TThird">The third type in the recordset</typeparam>
        /// <typeparam name="TFourth">The fourth type in the recordset</typeparam>
        /// <typeparam name="TReturn">The return type</typeparam>
        /// <param name="sql">The SQL to execute for this query</param>
        /// <param name="map">The function to map row types to the return type</param>
        /// <param name="param">The parameters to use for this query</param>
        /// <param name="transaction">The transaction to use for this query</param>
        /// <param name="buffered">Whether to buffer the results in memory</param>
        /// <param name="splitOn">The field we should split and read the second object from (default: id)</param>
        /// <param name="commandTimeout">Number of seconds before command execution timeout</param>
        /// <param name="commandType">Is it a stored proc or a batch?</param>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerable<TReturn> Query<TFirst, TSecond, TThird, TFourth, TReturn>(
            string sql, Func<TFirst, TSecond, TThird, TFourth, TReturn> map, object param, System.Data.IDbTransaction transaction, bool buffered, string splitOn, int? commandTimeout, System.Data.CommandType? commandType)
        {

            if (transaction == null)
                connection.Open();
            try
            {
                // With four types, splitOn lists three split columns separated by commas.
                return SqlMapper.Query<TFirst, TSecond, TThird, TFourth, TReturn>(connection, sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                if (transaction == null)
                    connection.Close();
            }
        }
    }
}
