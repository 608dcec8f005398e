/*
 * Tests the static GlobalConfig store and the IRQLog logger. GlobalConfig holds process-wide
 * state, so these tests sit in a collection with parallel runs disabled, which SqlServerTests also
 * joins. Each test clears or restores what it changes. The tests cover typed get and set with
 * case-insensitive keys and defaults, and a save-and-load round trip through a text file with
 * sections, comments and mode flags. They also cover a non-UTF-8 encoding, the app data path join,
 * and log file writing with error reports.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using FensaVo;
using FensaVo.Base.Log;
using Xunit;

namespace FensaVo.Tests
{
    /// <summary>GlobalConfig is static: the tests that use it run one at a time.</summary>
    [CollectionDefinition("GlobalConfig", DisableParallelization = true)]
    public class GlobalConfigCollection { }

    [Collection("GlobalConfig")]
    public class GlobalConfigTests
    {
        [Fact]
        public void SetGet_TypedValues_AndDefaults()
        {
            // The store is cleared first, since earlier tests in the collection may have left keys
            // behind.
            GlobalConfig.Clear();
            GlobalConfig.SetConfig<int>("Count", 3);
            GlobalConfig.SetConfig<string>("Name", "robot");
            // Keys match regardless of case: the value set as "Count" is read back as "count".
            Assert.Equal(3, GlobalConfig.GetConfig<int>("count"));
            Assert.Equal("robot", GlobalConfig.GetStrCfg("NAME"));
            // A missing key reads as "" through GetStrCfg and as default(T), here 0, through
            // GetConfig<T>.
            Assert.Equal("", GlobalConfig.GetStrCfg("missing"));
            Assert.Equal(0, GlobalConfig.GetConfig<int>("missing"));
            // The form with a fallback returns 7 and also stores it, because the untyped GetConfig
            // then finds 7 under "other".
            Assert.Equal(7, GlobalConfig.GetConfig<int>("other", 7));
            Assert.Equal(7, GlobalConfig.GetConfig("other"));
            // A stored string is not converted to int, so the requested type must match the stored
            // one.
            Assert.Throws<InvalidCastException>(() => GlobalConfig.GetConfig<int>("Name"));
            // Setting "cf_devmode" through the untyped overload turns the DevMode property on, so
            // the two share one entry.
            GlobalConfig.SetConfig("cf_devmode", (object)true);
            Assert.True(GlobalConfig.DevMode);
            // DevMode is reset so later tests start with it off.
            GlobalConfig.DevMode = false;
        }

        [Fact]
        public void SaveThenLoad_ReadsSectionsCommentsAndModes()
        {
            string file = Path.Combine(TestHelper.TempDir(), "app.cfg");
            GlobalConfig.Clear();
            GlobalConfig.SetConfig<int>("port", 9000);
            GlobalConfig.SetConfig<bool>("enabled", true);
            GlobalConfig.SetConfig<string>("url", "http://host/a?b=c");
            GlobalConfig.SetConfig<string>("flag", "True");
            // The typed getter returns a null fallback as null. After the reload below, GetStrCfg
            // gives "" for this key.
            Assert.Null(GlobalConfig.GetConfig<string>("unset", null));
            // DebugMode is on only while saving, so after the reload it can only be true because
            // of what Load read from the file.
            GlobalConfig.DebugMode = true;
            GlobalConfig.Save(file);
            GlobalConfig.DebugMode = false;
            // The appended text adds a "// " line, a blank line and typed sections. After Load,
            // the comment key is absent and the keys under [int] and [float] come back as those
            // types.
            File.AppendAllText(file, "// comment = x\n\n[int]\nretries = 5\n[float]\nratio = 1.5\n");

            // This key is set after Save, so the file does not hold it. Its absence after Load
            // shows that Load replaces the whole store.
            GlobalConfig.SetConfig<string>("stale", "gone");
            GlobalConfig.Load(file);
            Assert.True(GlobalConfig.DebugMode);
            Assert.False(GlobalConfig.DevMode);
            Assert.Equal("utf-8", GlobalConfig.TxtEncoding.WebName);
            Assert.Equal(9000, GlobalConfig.GetConfig<int>("port"));
            Assert.True(GlobalConfig.GetConfig<bool>("enabled"));
            Assert.Equal("http://host/a?b=c", GlobalConfig.GetStrCfg("url"));
            // "True" was set as a string, and it still reads back as the string "True" after the
            // round trip.
            Assert.Equal("True", GlobalConfig.GetStrCfg("flag"));
            Assert.Equal("", GlobalConfig.GetStrCfg("unset"));
            Assert.Equal(5, GlobalConfig.GetConfig<int>("retries"));
            Assert.Equal(1.5f, GlobalConfig.GetConfig<float>("ratio"));
            Assert.Null(GlobalConfig.GetConfig("stale"));
            Assert.Null(GlobalConfig.GetConfig("comment"));
            GlobalConfig.DebugMode = false;
            GlobalConfig.Clear();
        }

        [Fact]
        public void SaveThenLoad_InANonUtf8Encoding()
        {
            string file = Path.Combine(TestHelper.TempDir(), "gb.cfg");
            GlobalConfig.Clear();
            // Save and Load both use TxtEncoding, so the multibyte value round-trips through
            // gb2312. The finally block puts UTF-8 back for later tests.
            GlobalConfig.TxtEncoding = Encoding.GetEncoding("gb2312");
            try
            {
                GlobalConfig.SetConfig<string>("name", "机器人");
                GlobalConfig.Save(file);
                GlobalConfig.Load(file);
                Assert.Equal("机器人", GlobalConfig.GetStrCfg("name"));
            }
            finally
            {
                GlobalConfig.TxtEncoding = Encoding.UTF8;
                GlobalConfig.Clear();
            }
        }

        [Fact]
        public void GetWithAppDataDir_JoinsTheDirectory()
        {
            string old = GlobalConfig.AppDataDirectory;
            GlobalConfig.AppDataDirectory = Path.Combine("data", "app");
            // AppDataDirectory is joined in front of the file name.
            Assert.Equal(Path.Combine("data", "app", "x.db"), GlobalConfig.GetWithAppDataDir("x.db"));
            GlobalConfig.AppDataDirectory = "";
            // With an empty directory, the name comes back unchanged.
            Assert.Equal("x.db", GlobalConfig.GetWithAppDataDir("x.db"));
            GlobalConfig.AppDataDirectory = old;
        }

        [Fact]
        public void IRQLog_WritesItsFile_DevLogOnlyInDevMode_ErrorReportRaisesOnError()
        {
            string file = Path.Combine(TestHelper.TempDir(), "logs", "app.log");
            var log = new IRQLog();
            // This line is logged before Start, so it never reaches the file, as checked below.
            log.Log("before start");
            log.Start(file);
            log.Log("hello log");
            // Passing true writes the line with level W instead of I.
            log.Log("careful", true);
            // DevLog lines reach the file only while GlobalConfig.DevMode is on.
            log.DevLog("dev hidden");
            GlobalConfig.DevMode = true;
            log.DevLog("dev shown");
            GlobalConfig.DevMode = false;
            string reported = null;
            // Only the first line of detail is kept; it begins with the exception's type and
            // message.
            log.OnError += (level, msg, detail) => reported = level + "|" + msg + "|" + detail.Split('\n')[0].Trim();
            log.RaiseErrorReport(NetErrorLevel.Error, "boom", new InvalidOperationException("bad"));
            // A second log on another file in the same directory checks that the logs write
            // independently.
            var other = new IRQLog();
            string otherFile = Path.Combine(Path.GetDirectoryName(file), "other.log");
            other.Start(otherFile);
            // Frush writes out pending lines, and the file is read only after Close.
            log.Frush();
            log.Close();
            // closing one log leaves the others writing
            other.Log("still here");
            other.Close();
            // Entries contain "|level|name|message|", and the name matches the log file's name
            // without extension: "app" for app.log, "other" for other.log.
            Assert.Contains("|I|other|still here|", File.ReadAllText(otherFile, Encoding.UTF8));

            Assert.Equal("Error|boom|System.InvalidOperationException: bad", reported);
            string text = File.ReadAllText(file, Encoding.UTF8);
            Assert.Contains("|I|app|hello log|", text);
            Assert.Contains("|W|app|careful|", text);
            Assert.Contains("dev shown", text);
            Assert.DoesNotContain("dev hidden", text);
            Assert.DoesNotContain("before start", text);
            // RaiseErrorReport writes the message and exception to the file, as well as raising
            // OnError.
            Assert.Contains("boom|System.InvalidOperationException: bad", text);
        }
    }
}
