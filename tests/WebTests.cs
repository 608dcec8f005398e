/*
 * Runs end-to-end tests against the example web application. The fixture copies the application
 * into a temp folder, starts it on a free loopback port through its serve.sh, and stops it after
 * all WebTests have run. WebTests sends raw HTTP requests to the update, download, upload and
 * cache handlers, and drives HttpDownload, SimpleUpdateClient and GetAvilableUrl against them.
 * UpdaterTests runs the update clients against a stub updater script that records its arguments in
 * updater-call.txt beside itself. All WebTests share one server and its App_Data, so files one
 * test writes there are seen by the others.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using FensaVo.Base.Download;
using FensaVo.Base.SimpleUpdate;
using FensaVo.Base.Utility;
using Xunit;

namespace FensaVo.Tests
{
    /// <summary>Serves a copy of examples/WebApp through fastcgi-mono-server4 and nginx.</summary>
    public class WebAppFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        public string AppDir { get; } = Path.Combine(TestHelper.TempDir(), "app");
        public string Url { get; }
        public string FileText { get; }

        /// <summary>
        /// Walks up from the output folder until a folder holding FensaVo.sln is found, so the
        /// tests must run from an output folder inside that tree.
        /// </summary>
        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "FensaVo.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public WebAppFixture()
        {
            // AppDir's initializer has already run, so each fixture copies into its own new temp
            // folder.
            IRQ_Utility.CopyDir(Path.Combine(Root, "examples", "WebApp"), AppDir);
            // Expected texts are read from the copy, so they follow whatever file the example
            // ships.
            FileText = File.ReadAllText(Path.Combine(AppDir, "App_Data", "files", "readme.txt"));
            int port = TestHelper.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            // Serve waits for serve.sh to exit and asserts exit code 0, so the script must return
            // once the server is up. A failure here fails the fixture and every test in the class.
            Serve("start " + port + " " + AppDir);
        }

        private void Serve(string args)
        {
            var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(AppDir, "serve.sh") + " " + args) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        public void Dispose()
        {
            // Stops the server that was started for the same directory.
            Serve("stop " + AppDir);
        }
    }

    public class WebTests : IClassFixture<WebAppFixture>
    {
        private readonly WebAppFixture m_App;
        /// <summary>
        /// One client is shared by all tests and never disposed.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public WebTests(WebAppFixture app)
        {
            m_App = app;
        }

        /// <summary>
        /// Header arguments alternate name and value. TryAddWithoutValidation passes Range and
        /// If-Match through as raw text, and .Result blocks until the reply arrives.
        /// </summary>
        private HttpResponseMessage Get(string path, params string[] headers)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, m_App.Url + path);
            for (int i = 0; i < headers.Length; i += 2)
                req.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
            return Http.SendAsync(req).Result;
        }

        private static string Header(HttpResponseMessage rsp, string name)
        {
            IEnumerable<string> values;
            // HttpClient files some headers on the response and others, such as Content-Range, on
            // its content, so both are searched. The first value is returned, or null when the
            // header is absent.
            if (rsp.Headers.TryGetValues(name, out values) || rsp.Content.Headers.TryGetValues(name, out values))
                return values.First();
            return null;
        }

        private static string Md5(string text)
        {
            // Hashes the UTF-8 bytes and renders lowercase hex, the form the update list reports.
            return IRQ_Utility.BytesToHexString(IRQ_Utility.GetBufferMD5(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void Update_ListDownAndParameterAnswers()
        {
            var list = Get("update.ashx?op=getlist");
            Assert.Equal(UpdateConst.UPDATE_MSG_OK.ToString(), Header(list, "IRQ_Result"));
            string md5 = Md5(m_App.FileText);
            // The list body is name,md5 with a comma after every pair, including the last.
            Assert.Equal("readme.txt," + md5 + ",", list.Content.ReadAsStringAsync().Result);

            // The name lookup ignores case. An md5 other than the file's gets the content, with
            // the current hash in IRQ_MD5.
            var down = Get("update.ashx?op=down&name=README.TXT&md5=old");
            Assert.Equal(UpdateConst.UPDATE_MSG_OK.ToString(), Header(down, "IRQ_Result"));
            Assert.Equal(md5, Header(down, "IRQ_MD5"));
            Assert.Equal(m_App.FileText, down.Content.ReadAsStringAsync().Result);

            // A matching md5 answers UPDATE_MSG_NO, and a missing name answers UPDATE_MSG_PARAM.
            Assert.Equal(UpdateConst.UPDATE_MSG_NO.ToString(), Header(Get("update.ashx?op=down&name=readme.txt&md5=" + md5), "IRQ_Result"));
            Assert.Equal(UpdateConst.UPDATE_MSG_PARAM.ToString(), Header(Get("update.ashx?op=down"), "IRQ_Result"));
        }

        [Fact]
        public void Update_PicksUpARewrittenVersionFile()
        {
            // The list is requested once before versions.xml is rewritten. Polling up to 100 times
            // at 100 ms then waits for the handler to report the new entries, whose MD5 comes from
            // the file rather than from the served content.
            Get("update.ashx?op=getlist");
            var versions = new List<VersionInfo>
            {
                new VersionInfo { Name = "readme.txt", Ver = "1.0.0.2", MD5 = "abc" },
                new VersionInfo { Name = "app.exe", Ver = "2.0", MD5 = "def" },
            };
            string file = Path.Combine(m_App.AppDir, "App_Data", "versions.xml");
            using (var fs = File.Create(file))
                new System.Xml.Serialization.XmlSerializer(typeof(List<VersionInfo>)).Serialize(fs, versions);
            string text = null;
            for (int i = 0; i < 100 && text != "readme.txt,abc,app.exe,def,"; i++)
            {
                Thread.Sleep(100);
                text = Get("update.ashx?op=getlist").Content.ReadAsStringAsync().Result;
            }
            Assert.Equal("readme.txt,abc,app.exe,def,", text);
        }

        [Fact]
        public void Download_WholeResumedAndStale()
        {
            byte[] all = Encoding.UTF8.GetBytes(m_App.FileText);
            var whole = Get("download.ashx?name=readme.txt");
            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            // The full response carries Content-Length and an ETag. A Range with a matching
            // If-Match gives 206 with "bytes start-end/total", so the file must be longer than 100
            // bytes.
            Assert.Equal(all.Length, whole.Content.Headers.ContentLength);
            Assert.Equal(all, whole.Content.ReadAsByteArrayAsync().Result);
            string etag = Header(whole, "ETag");
            Assert.False(string.IsNullOrEmpty(etag));

            var rest = Get("download.ashx?name=readme.txt", "Range", "bytes=100-", "If-Match", etag);
            Assert.Equal(HttpStatusCode.PartialContent, rest.StatusCode);
            Assert.Equal("bytes 100-" + (all.Length - 1) + "/" + all.Length, Header(rest, "Content-Range"));
            Assert.Equal(all.Skip(100).ToArray(), rest.Content.ReadAsByteArrayAsync().Result);

            // A non-matching If-Match makes the server ignore the Range and send the whole file
            // with 200.
            var stale = Get("download.ashx?name=readme.txt", "Range", "bytes=100-", "If-Match", "stale");
            Assert.Equal(HttpStatusCode.OK, stale.StatusCode);
            Assert.Equal(all, stale.Content.ReadAsByteArrayAsync().Result);
        }

        private HttpResponseMessage Upload(string md5, byte[] data)
        {
            // The file goes in a part named "file" with name up.bin. A null data value sends a
            // form with no file part, and the extra query pairs ride along with the md5.
            var form = new MultipartFormDataContent();
            if (data != null)
                form.Add(new ByteArrayContent(data), "file", "up.bin");
            string query = "md5=" + md5 + "&a=1&b=2&c=3&d=4&e=5";
            return Http.PostAsync(m_App.Url + "upload.ashx?" + query, form).Result;
        }

        [Fact]
        public void Upload_ChecksTheMd5_AndSavesTheFile()
        {
            byte[] data = Encoding.UTF8.GetBytes("uploaded 数据");
            // BitConverter gives upper-case pairs joined by dashes, which the handler accepts. It
            // saves the file under App_Data/uploads by its own name.
            string md5 = BitConverter.ToString(IRQ_Utility.GetBufferMD5(data));
            var ok = Upload(md5, data);
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Equal("<result err='ok'/>", ok.Content.ReadAsStringAsync().Result);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_App.AppDir, "App_Data", "uploads", "up.bin")));
            // A wrong md5 or a missing file part gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, Upload("00-11", data).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Upload(md5, null).StatusCode);
        }

        [Fact]
        public void Cache_ValueSetByOneRequestIsReadByTheNext()
        {
            // A value given with a key is stored, and a key alone reads it back, so state lasts
            // from one request to the next.
            Get("cache.ashx?key=color&value=blue");
            Assert.Equal("blue", Get("cache.ashx?key=color").Content.ReadAsStringAsync().Result);
            Get("cache.ashx?key=color&value=red");
            Assert.Equal("red", Get("cache.ashx?key=color").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void HttpDownload_TwoFilesThenAnErrorForAShortReply()
        {
            string dir = TestHelper.TempDir();
            var progress = new List<int>();
            var done = new List<string>();
            // HttpDownload calls back on other threads, so the lists are locked and completion is
            // awaited through events. The callbacks report progress with ReadBytes, each finished
            // item, the whole batch, and an error.
            var all = new ManualResetEvent(false);
            Exception error = null;
            var errorSeen = new ManualResetEvent(false);
            string second = new string('2', 300);
            // Written into the served folder so the download handler can find it.
            File.WriteAllText(Path.Combine(m_App.AppDir, "App_Data", "files", "second.txt"), second);
            var down = new HttpDownload();
            down.BeginDownload(new[]
                {
                    new DownloadInfo("one", m_App.Url + "download.ashx?name=readme.txt", Path.Combine(dir, "one.txt")),
                    new DownloadInfo("two", m_App.Url + "download.ashx?name=second.txt", Path.Combine(dir, "two.txt")),
                },
                di => { lock (progress) progress.Add(di.ReadBytes); },
                di => { lock (done) done.Add(di.Name); },
                ok => all.Set(),
                e => { error = e; errorSeen.Set(); });
            Assert.True(all.WaitOne(20000), "all complete");
            Assert.Null(error);
            // Items finish in the order they were given, and one progress report equals the full
            // UTF-8 length of the first file.
            Assert.Equal(new[] { "one", "two" }, done);
            Assert.Contains(Encoding.UTF8.GetByteCount(m_App.FileText), progress);
            Assert.Equal(m_App.FileText, File.ReadAllText(Path.Combine(dir, "one.txt")));
            Assert.Equal(second, File.ReadAllText(Path.Combine(dir, "two.txt")));

            // Progress and completion callbacks may be null. This request is expected to fail, and
            // the error arrives as a DownloadException carrying the failed item.
            new HttpDownload().BeginDownload(new[] { new DownloadInfo("short", m_App.Url + "cache.ashx?key=none", Path.Combine(dir, "short.txt")) },
                null, null, null, e => { error = e; errorSeen.Set(); });
            Assert.True(errorSeen.WaitOne(20000), "error");
            Assert.IsType<DownloadException>(error);
            Assert.Equal("short", ((DownloadException)error).DownloadInfo.Name);

            // a server that closes before the announced length is reached
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            listener.AcceptSocketAsync().ContinueWith(t =>
            {
                using (var s = t.Result)
                {
                    s.Receive(new byte[4096]);
                    s.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 500\r\n\r\n" + new string('x', 150)));
                }
            });
            // The event and the captured error are cleared so the wait cannot be satisfied by the
            // earlier failure.
            errorSeen.Reset();
            error = null;
            new HttpDownload().BeginDownload(new[] { new DownloadInfo("cut", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/f", Path.Combine(dir, "cut.txt")) },
                null, null, null, e => { error = e; errorSeen.Set(); });
            Assert.True(errorSeen.WaitOne(20000), "cut error");
            Assert.Equal("cut", ((DownloadException)error).DownloadInfo.Name);
            listener.Stop();
        }

        [Fact]
        public void SimpleUpdateClient_DownloadsSyncAndAsync()
        {
            string url = m_App.Url + "download.ashx?name=readme.txt";
            // Covers both the blocking and the background path. The file is saved in the temp
            // folder under the URL's last segment, query included.
            foreach (bool sync in new[] { true, false })
            {
                string temp = TestHelper.TempDir();
                var client = new SimpleUpdateClient("app", temp, Path.Combine(temp, "updater.sh"));
                client.SetUpdateTarget(new[] { url });
                var complete = new ManualResetEvent(false);
                client.OnDownloadComplete += (s, e) => complete.Set();
                client.Download(sync);
                Assert.True(complete.WaitOne(20000));
                Assert.Equal(m_App.FileText, File.ReadAllText(Path.Combine(temp, "download.ashx?name=readme.txt")));
            }
        }

        [Fact]
        public void GetAvilableUrl_SkipsADeadUrl()
        {
            // Nothing listens on the dead port. The first URL that answers within the timeout is
            // returned, and "" when none does.
            string dead = "http://127.0.0.1:" + TestHelper.FreePort() + "/";
            string live = m_App.Url + "cache.ashx?key=x";
            Assert.Equal(live, IRQ_Utility.GetAvilableUrl(new[] { dead, live }, 5000));
            Assert.Equal("", IRQ_Utility.GetAvilableUrl(new[] { dead }, 5000));
        }
    }

    public class UpdaterTests
    {
        private static string Updater(string dir)
        {
            string updater = Path.Combine(dir, "updater.sh");
            // The stub goes into the test's own folder, and updater-call.txt appears beside it.
            File.Copy(Path.Combine(WebAppFixture.Root, "stubs", "updater.sh"), updater);
            return updater;
        }

        [Fact]
        public void SimpleUpdateClient2_WritesTheManifest_AndReportsTheExitCode()
        {
            string dir = TestHelper.TempDir();
            string updater = Updater(dir);
            // Only the entry with id 7 is expected in the manifest, together with its file.
            var updates = new List<UpdateInfo>
            {
                new UpdateInfo { VersionId = 7, Versions = { new VersionInfo { Name = "app.exe", Ver = "1.2", MD5 = "m" } } },
                new UpdateInfo { VersionId = 8 },
            };
            var client = new SimpleUpdateClient2(updates, "8", Path.Combine(dir, "temp"), updater);
            // Each file name maps to its argument, and the manifest resolves the name against the
            // application base directory.
            client.ExecFilesAfterUpdate = new NameValueCollection { { "app.exe", "/restarted" } };
            int exitCode = -1;
            var exited = new ManualResetEvent(false);
            client.SimpleUpdateExited += (s, e) => { exitCode = e.ExitCode; exited.Set(); };
            // The stub exits with this code, which reaches the handler through SimpleUpdateExited.
            // The variable is cleared in finally so later processes do not inherit it.
            Environment.SetEnvironmentVariable("UPDATER_EXIT_CODE", "5");
            try
            {
                Assert.True(client.ExecUpdate(true));
            }
            finally
            {
                Environment.SetEnvironmentVariable("UPDATER_EXIT_CODE", null);
            }
            Assert.True(exited.WaitOne(10000));
            Assert.Equal(5, exitCode);

            string call = File.ReadAllText(Path.Combine(dir, "updater-call.txt"));
            string manifest = Path.Combine(dir, "temp", "manifest.xml");
            // The stub writes each argument in brackets.
            Assert.Contains("args: [/S] [/manifest] [" + manifest + "]", call);
            var read = (UpdateManifest)new System.Xml.Serialization.XmlSerializer(typeof(UpdateManifest)).Deserialize(File.OpenRead(manifest));
            Assert.Equal("8", read.UpdateToVersionId);
            Assert.Single(read.ToUpdates);
            Assert.Equal("7", read.ToUpdates[0].VersionId);
            Assert.Equal(UpdateHelper.GetDownloadFileName(updates[0].Versions[0], Path.Combine(dir, "temp")), read.ToUpdates[0].Files[0].File);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.exe"), read.AfterUpdateToRun[0].File);
            Assert.Equal("/restarted", read.AfterUpdateToRun[0].Arg);
        }

        [Fact]
        public void SimpleUpdateClient_HandsTheSortedPackagesToTheUpdater_AndEndsItsCaller()
        {
            string dir = TestHelper.TempDir();
            string updater = Updater(dir);
            string temp = Path.Combine(dir, "temp");
            Directory.CreateDirectory(temp);
            // Taken as strings, these versions would sort 1.10 before 1.2. The expected order 1.2,
            // 1.9.1, 1.10 compares them part by part, and the package for "other" must be left
            // out.
            foreach (string v in new[] { "1.10", "1.2", "1.9.1" })
                File.WriteAllText(Path.Combine(temp, "update_app_" + v + ".exe"), v);
            File.WriteAllText(Path.Combine(temp, "update_other_1.0.exe"), "");

            // The client ends the process that calls it, so it runs in a separate runner. The
            // runner must exit with a non-zero code and never print "still running".
            using (var runner = TestHelper.StartExe("UpdateClientRunner.exe", "app " + temp + " " + updater))
            {
                string output = runner.StandardOutput.ReadToEnd();
                Assert.True(runner.WaitForExit(20000));
                Assert.DoesNotContain("still running", output);
                Assert.NotEqual(0, runner.ExitCode);
            }
            string call = null;
            // The updater may write its record after the runner has ended. Polling up to 10 s
            // ignores IOException, which also covers a file that does not exist yet.
            for (int i = 0; i < 100 && call == null; i++)
            {
                Thread.Sleep(100);
                try { call = File.ReadAllText(Path.Combine(dir, "updater-call.txt")); } catch (IOException) { }
            }
            string files = string.Join(",", new[] { "1.2", "1.9.1", "1.10" }.Select(v => Path.Combine(temp, "update_app_" + v + ".exe")));
            // This path uses lower-case switches, and the package paths are joined with commas.
            Assert.Contains("[/s] [/updatefiles] [" + files + "] [/exefiles]", call);
        }
    }
}
