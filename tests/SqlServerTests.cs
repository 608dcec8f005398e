/*
 * Tests DBManager, DapperHelper, GlobalConfig.LoadFromDB and SqlDbMailInfoStore. They run against
 * a SQL Server-compatible process that a class fixture starts on a fresh database built from
 * schema.sql. The fixture waits for the process's first line, then builds a connection string with
 * pooling off. Every test shares that one database, so each removes the rows it adds or leaves
 * none behind. The class joins the GlobalConfig collection because one test reloads that static
 * store. DBManager is shown opening and closing a closed connection on each call, and using an
 * already open connection as it is inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dapper;
using FensaVo;
using FensaVo.Base.Mail;
using Xunit;

namespace FensaVo.Tests
{
    /// <summary>Runs the SQL Server stand-in on a fresh database with the library's schema.</summary>
    public class SqlServerFixture : IDisposable
    {
        private Process m_Server;
        public string ConnectionString { get; }

        public SqlServerFixture()
        {
            int port = TestHelper.FreePort();
            string db = Path.Combine(TestHelper.TempDir(), "fensavo.db");
            // The arguments are the port, the database file, and schema.sql from the test's base
            // directory.
            m_Server = TestHelper.StartExe("SqlServerStandIn.exe", port + " " + db + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            Assert.StartsWith("listening", m_Server.StandardOutput.ReadLine());
            // Pooling=false makes each open a new physical connection. The pool test below
            // replaces this setting with a pool of two.
            ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=FensaVoDB;User ID=sa;Password=x;Pooling=false";
        }

        public void Dispose()
        {
            m_Server.Kill();
            m_Server.Dispose();
        }
    }

    [Collection("GlobalConfig")]
    public class SqlServerTests : IClassFixture<SqlServerFixture>
    {
        private readonly string m_Conn;

        public SqlServerTests(SqlServerFixture fixture)
        {
            m_Conn = fixture.ConnectionString;
        }

        private DBManager Manager()
        {
            IDbConnection conn = DapperHelper.OpenConnection(m_Conn, "sqlserver");
            Assert.Equal(ConnectionState.Open, conn.State);
            // DBManager opens and closes the connection itself
            conn.Close();
            return new DBManager(conn);
        }

        public class Cfg
        {
            public string Cfg_Name { get; set; }
            public string Cfg_Value { get; set; }
        }

        [Fact]
        public void DBManager_ExecuteAndQuery_WithParameters()
        {
            var db = Manager();
            // Parameters bind by name from the anonymous object to @name and @value. The value
            // holds non-ASCII text, which must come back unchanged.
            Assert.Equal(1, db.Execute("INSERT INTO Server_Sys_CfgInfo (Cfg_Name, Cfg_Value) VALUES (@name, @value)", new { name = "dapper.key", value = "值 1" }));
            var rows = db.Query<Cfg>("SELECT Cfg_Name, Cfg_Value FROM Server_Sys_CfgInfo WHERE Cfg_Name = @name", new { name = "dapper.key" }).ToList();
            Assert.Single(rows);
            Assert.Equal("值 1", rows[0].Cfg_Value);
            Assert.Equal(1, db.Execute("DELETE FROM Server_Sys_CfgInfo WHERE Cfg_Name = @name", new { name = "dapper.key" }));
            Assert.Empty(db.Query<Cfg>("SELECT Cfg_Name, Cfg_Value FROM Server_Sys_CfgInfo WHERE Cfg_Name = @name", new { name = "dapper.key" }));
            // A failing statement throws SqlException from Execute and from Query alike.
            Assert.Throws<SqlException>(() => db.Execute("SELECT nothing FROM NoSuchTable", null));
            // a failed call leaves the connection closed for the next one
            Assert.Throws<SqlException>(() => db.Query<Cfg>("SELECT nothing FROM NoSuchTable", null));
            Assert.Empty(db.Query<Cfg>("SELECT Cfg_Name, Cfg_Value FROM Server_Sys_CfgInfo WHERE Cfg_Name = @name", new { name = "dapper.key" }));
        }

        [Fact]
        public void DBManager_InATransaction_UsesItsOpenConnection()
        {
            IDbConnection conn = DapperHelper.OpenConnection(m_Conn, "sqlserver");
            // Here the connection is handed over already open, because the transaction is begun on
            // it.
            var db = new DBManager(conn);
            using (IDbTransaction trans = conn.BeginTransaction())
            {
                // Execute and Query both take the transaction, so they run on its connection and
                // the query sees the uncommitted row.
                Assert.Equal(1, db.Execute("INSERT INTO Server_Sys_CfgInfo (Cfg_Name, Cfg_Value) VALUES (@name, @value)", new { name = "trans.key", value = "v" }, trans, null, null));
                Assert.Single(db.Query<Cfg>("SELECT Cfg_Name, Cfg_Value FROM Server_Sys_CfgInfo WHERE Cfg_Name = @name", new { name = "trans.key" }, true, trans, null, null));
                // After the rollback, the query on a fresh open below must find no row.
                trans.Rollback();
            }
            // The connection is still open afterward, so DBManager did not close a connection it
            // was given open.
            Assert.Equal(ConnectionState.Open, conn.State);
            conn.Close();
            Assert.Empty(db.Query<Cfg>("SELECT Cfg_Name, Cfg_Value FROM Server_Sys_CfgInfo WHERE Cfg_Name = @name", new { name = "trans.key" }));
        }

        [Fact]
        public void DapperHelper_OnlySqlServer()
        {
            // Any provider name other than "sqlserver" throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => DapperHelper.OpenConnection(m_Conn, "mysql"));
        }

        [Fact]
        public void GlobalConfig_LoadFromDB_LoadsTheRows()
        {
            var db = Manager();
            // Passing an array runs the insert once per element, adding two rows.
            db.Execute("INSERT INTO Server_Sys_CfgInfo (Cfg_Name, Cfg_Value) VALUES (@name, @value)", new[] { new { name = "cfg.a", value = "1" }, new { name = "cfg.b", value = "two" } });
            GlobalConfig.Clear();
            // Rows of Server_Sys_CfgInfo are loaded as string settings keyed by Cfg_Name.
            GlobalConfig.LoadFromDB(m_Conn, "SqlServer");
            Assert.Equal("1", GlobalConfig.GetStrCfg("cfg.a"));
            Assert.Equal("two", GlobalConfig.GetStrCfg("cfg.b"));
            GlobalConfig.Clear();
            // The LIKE prefix removes both test rows, so the shared database is left as it was.
            db.Execute("DELETE FROM Server_Sys_CfgInfo WHERE Cfg_Name LIKE @prefix", new { prefix = "cfg.%" });
        }

        private static MailInfo Mail(string to, DateTime when)
        {
            return new MailInfo { From = "robot@example.com", To = to, FromDispName = "机器人", Subject = "Hi " + to, Body = "body of " + to, Server = "smtp.example.com", Port = 25, Username = "robot", UserPwd = "pw", SendDate = when };
        }

        [Fact]
        public void SqlDbMailInfoStore_QueueAddGetRemoveDump()
        {
            var store = new SqlDbMailInfoStore(m_Conn);
            // All three mails share one SendDate, which must come back unchanged from Get.
            var when = new DateTime(2024, 5, 6, 7, 8, 9);
            store.Add(Mail("a@example.com", when));
            store.Add(Mail("b@example.com", when));
            store.Add(Mail("c@example.com", when));

            // Get takes one queued mail and returns it with the Id the store assigned. The dump
            // below no longer includes it.
            MailInfo first = store.Get();
            Assert.NotNull(first);
            Assert.True(first.Id > 0);
            Assert.Equal("机器人", first.FromDispName);
            Assert.Equal(25, first.Port);
            Assert.Equal(when, first.SendDate);
            Assert.Equal("body of " + first.To, first.Body);

            var rest = new List<MailInfo>();
            // Dump(false, ...) hands each remaining mail to the callback and leaves it queued; the
            // second dump still finds rest[1].
            store.Dump(false, rest.Add);
            Assert.Equal(2, rest.Count);
            Assert.DoesNotContain(rest, m => m.Id == first.Id);

            // Removing rest[0] leaves only rest[1] for the next dump.
            store.Remove(rest[0]);
            var dumped = new List<MailInfo>();
            // mail queued while the dump runs is not part of it and stays queued
            store.Dump(true, m => { dumped.Add(m); store.Add(Mail("late@example.com", when)); });
            Assert.Equal(new[] { rest[1].To }, dumped.Select(m => m.To));
            // Dump(true) removed the mail it handed out, so only the late one remains. After that
            // one is taken, Get returns null on the empty queue.
            Assert.Equal("late@example.com", store.Get().To);
            Assert.Null(store.Get());
        }

        [Fact]
        public void SqlDbMailInfoStore_Get_ReleasesItsConnections_AndReportsAFailure()
        {
            // with a pool of two, every empty Get must give both its connections back
            var store = new SqlDbMailInfoStore(m_Conn.Replace("Pooling=false", "Max Pool Size=2;Connect Timeout=3"));
            // If any Get kept a connection, the third would wait for a free one in the pool and
            // fail after the 3 s connect timeout.
            for (int i = 0; i < 4; i++)
                Assert.Null(store.Get());
            var down = new SqlDbMailInfoStore("Data Source=127.0.0.1," + TestHelper.FreePort() + ";User ID=sa;Password=x;Pooling=false;Connect Timeout=3");
            // With nothing listening, Get lets the SqlException through rather than returning
            // null.
            Assert.Throws<SqlException>(() => down.Get());
        }
    }
}
