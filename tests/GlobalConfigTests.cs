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
            GlobalConfig.Clear();
            GlobalConfig.SetConfig<int>("Count", 3);
            GlobalConfig.SetConfig<string>("Name", "robot");
            Assert.Equal(3, GlobalConfig.GetConfig<int>("count"));
            Assert.Equal("robot", GlobalConfig.GetStrCfg("NAME"));
            Assert.Equal("", GlobalConfig.GetStrCfg("missing"));
            Assert.Equal(0, GlobalConfig.GetConfig<int>("missing"));
            Assert.Equal(7, GlobalConfig.GetConfig<int>("other", 7));
            Assert.Equal(7, GlobalConfig.GetConfig("other"));
            Assert.Throws<InvalidCastException>(() => GlobalConfig.GetConfig<int>("Name"));
            GlobalConfig.SetConfig("cf_devmode", (object)true);
            Assert.True(GlobalConfig.DevMode);
            GlobalConfig.DevMode = false;
        }

        [Fact]
        public void SaveThenLoad_ReadsSectionsCommentsAndModes()
        {
            string file = Path.Combine(TestHelper.TempDir(), "app.cfg");
            GlobalConfig.Clear();
            GlobalConfig.SetConfig<int>("port", 9000);
            GlobalConfig.SetConfig<string>("url", "http://host/a?b=c");
            GlobalConfig.DebugMode = true;
            GlobalConfig.Save(file);
            GlobalConfig.DebugMode = false;
            File.AppendAllText(file, "// comment = x\n\n[int]\nretries = 5\n[float]\nratio = 1.5\n");

            GlobalConfig.SetConfig<string>("stale", "gone");
            GlobalConfig.Load(file);
            Assert.True(GlobalConfig.DebugMode);
            Assert.False(GlobalConfig.DevMode);
            Assert.Equal("utf-8", GlobalConfig.TxtEncoding.WebName);
            Assert.Equal("9000", GlobalConfig.GetConfig("port"));
            Assert.Equal("http://host/a?b=c", GlobalConfig.GetStrCfg("url"));
            Assert.Equal(5, GlobalConfig.GetConfig<int>("retries"));
            Assert.Equal(1.5f, GlobalConfig.GetConfig<float>("ratio"));
            Assert.Null(GlobalConfig.GetConfig("stale"));
            Assert.Null(GlobalConfig.GetConfig("comment"));
            GlobalConfig.DebugMode = false;
            GlobalConfig.Clear();
        }

        [Fact]
        public void GetWithAppDataDir_JoinsTheDirectory()
        {
            string old = GlobalConfig.AppDataDirectory;
            GlobalConfig.AppDataDirectory = Path.Combine("data", "app");
            Assert.Equal(Path.Combine("data", "app", "x.db"), GlobalConfig.GetWithAppDataDir("x.db"));
            GlobalConfig.AppDataDirectory = "";
            Assert.Equal("x.db", GlobalConfig.GetWithAppDataDir("x.db"));
            GlobalConfig.AppDataDirectory = old;
        }

        [Fact]
        public void IRQLog_WritesItsFile_DevLogOnlyInDevMode_ErrorReportRaisesOnError()
        {
            string file = Path.Combine(TestHelper.TempDir(), "logs", "app.log");
            var log = new IRQLog();
            log.Log("before start");
            log.Start(file);
            log.Log("hello log");
            log.Log("careful", true);
            log.DevLog("dev hidden");
            GlobalConfig.DevMode = true;
            log.DevLog("dev shown");
            GlobalConfig.DevMode = false;
            string reported = null;
            log.OnError += (level, msg, detail) => reported = level + "|" + msg + "|" + detail.Split('\n')[0].Trim();
            log.RaiseErrorReport(NetErrorLevel.Error, "boom", new InvalidOperationException("bad"));
            log.Frush();
            log.Close();

            Assert.Equal("Error|boom|System.InvalidOperationException: bad", reported);
            string text = File.ReadAllText(file, Encoding.UTF8);
            Assert.Contains("|I|app|hello log|", text);
            Assert.Contains("|W|app|careful|", text);
            Assert.Contains("dev shown", text);
            Assert.DoesNotContain("dev hidden", text);
            Assert.DoesNotContain("before start", text);
            Assert.Contains("boom|System.InvalidOperationException: bad", text);
        }
    }
}
