/*
 * Opens a connection by database type name; only "sqlserver" is accepted, others throw, and the
 * caller receives an already opened connection to dispose.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Dapper
{
    public class DapperHelper
    {
        public static IDbConnection OpenConnection(string connstr, string dbtype)
        {
            IDbConnection conn = null;
            if (dbtype == "sqlserver")
            {
                conn = new SqlConnection(connstr);
            }
            else
            {
                throw new NotSupportedException();
            }

            conn.Open();
            return conn;
        }
    }
}
