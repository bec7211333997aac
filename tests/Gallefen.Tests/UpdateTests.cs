/*
 * Tests the updater end to end by running Gallefen.exe under mono from a shell that becomes its
 * sleeping parent, while a loopback HTTP server serves file contents by path. Each run writes a
 * release JSON of download URLs and target files, clears the shared logs folder and waits for
 * Gallefen to close the output pipe, then checks file contents, timing and log text. A further
 * test checks JsonObject lookups and that Set on enumerated items persists.
 */
namespace Gallefen.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Xunit;

    public class UpdateTests
    {
        /// <summary>
        /// 测试输出目录中的Gallefen.exe
        /// </summary>
        private static readonly string _gallefen = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gallefen.exe");

        /// <summary>
        /// 日志文件夹（Gallefen.exe旁）
        /// </summary>
        private static readonly string _logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

        /// <summary>
        /// 临时目录
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// 更新程序替换exe和新文件，父进程约6秒后被结束，日志记下每步
        /// </summary>
        [Fact]
        public void UpdatesFilesAfterKillingParent()
        {
            string exe = Path.Combine(_dir, "app", "Qi.exe");
            string readme = Path.Combine(_dir, "app", "doc", "readme.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "old");
            Dictionary<string, string> served = new Dictionary<string, string> { { "/readme.txt", "readme v2" }, { "/Qi.exe", "exe v2" } };

            // The parent sleeps 30 seconds, longer than the 25-second bound below, so passing
            // needs Gallefen to finish and its parent to exit early; the lower bound of 5 matches
            // the roughly 6-second wait in the summary.
            TimeSpan elapsed = RunGallefen(served, 30, "/readme.txt", readme, "/Qi.exe", exe);

            Assert.InRange(elapsed.TotalSeconds, 5, 25);
            Assert.Equal("exe v2", File.ReadAllText(exe));
            Assert.Equal("readme v2", File.ReadAllText(readme));
            string log = ReadLog();
            Assert.Contains("下载文件：readme.txt", log);
            Assert.Contains("下载文件：Qi.exe", log);
            // Qi.exe is listed second yet must be replaced first, so replacement order is not list
            // order.
            Assert.True(log.IndexOf("替换文件：Qi.exe") < log.IndexOf("替换文件：readme.txt"), log);
        }

        /// <summary>
        /// 下载返回404时不替换任何文件，错误写入日志
        /// </summary>
        [Fact]
        public void DownloadErrorLeavesTargetsAndIsLogged()
        {
            string exe = Path.Combine(_dir, "app", "Qi.exe");
            string readme = Path.Combine(_dir, "app", "readme.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "old");
            Dictionary<string, string> served = new Dictionary<string, string> { { "/readme.txt", "readme v2" } };

            // Only /readme.txt is served, so /Qi.exe gets 404, and the parent sleeps just 1
            // second.
            RunGallefen(served, 1, "/readme.txt", readme, "/Qi.exe", exe);

            Assert.Equal("old", File.ReadAllText(exe));
            // readme is served successfully yet never appears, so no target is written when any
            // download fails.
            Assert.False(File.Exists(readme));
            Assert.Contains("404", ReadLog());
        }

        /// <summary>
        /// 无此名时为null；Set后的值在之后的遍历中可见
        /// </summary>
        [Fact]
        public void JsonObjectRules()
        {
            JsonObject release = JsonObject.Parse("{\"files\":[{\"to_file\":\"a\"},{\"to_file\":\"b\"}]}");
            Assert.Null(release.Get<string>("app_text"));
            // Both loops wrap the same JObjects, so values set in the first loop are read back in
            // the second.
            foreach (JsonObject file in release.Get<JsonArray>("files"))
            {
                file.Set("temp_file", file.Get<string>("to_file") + ".tmp");
            }
            List<string> temps = new List<string>();
            foreach (JsonObject file in release.Get<JsonArray>("files"))
            {
                temps.Add(file.Get<string>("temp_file"));
            }
            Assert.Equal(new[] { "a.tmp", "b.tmp" }, temps);
        }

        /// <summary>
        /// 在127.0.0.1上提供文件，从一个活parentSeconds秒的父进程启动Gallefen.exe，等它结束
        /// </summary>
        /// <param name="served">路径和内容</param>
        /// <param name="parentSeconds">父进程存活秒数</param>
        /// <param name="pathsAndTargets">下载路径、目标文件，成对</param>
        /// <returns>从启动到Gallefen结束的时间</returns>
        private TimeSpan RunGallefen(Dictionary<string, string> served, int parentSeconds, params string[] pathsAndTargets)
        {
            // Binding port 0 lets the OS pick a free port, which is released and then reused for
            // the HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add(root + "/");
            server.Start();
            Task.Run(() =>
            {
                // Serves one request at a time until server.Close below stops listening; unknown
                // paths get 404 with an empty body.
                while (server.IsListening)
                {
                    HttpListenerContext context = server.GetContext();
                    if (served.TryGetValue(context.Request.Url.AbsolutePath, out string body))
                    {
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });

            string files = string.Join(",", Enumerable.Range(0, pathsAndTargets.Length / 2).Select(i =>
                "{\"download_url\":\"" + root + pathsAndTargets[2 * i] + "\",\"to_file\":\"" + pathsAndTargets[2 * i + 1] + "\"}"));
            string release = Path.Combine(_dir, "release.json");
            File.WriteAllText(release, "{\"files\":[" + files + "]}");
            // Logs sit beside the shared Gallefen.exe, so earlier runs are removed and ReadLog
            // sees only this one.
            if (Directory.Exists(_logs))
            {
                Directory.Delete(_logs, true);
            }

            // Gallefen的父进程是exec后的sleep，不是测试进程；Gallefen结束时关闭标准输出
            ProcessStartInfo info = new ProcessStartInfo("sh", "-c \"mono '" + _gallefen + "' '" + release + "' & exec sleep " + parentSeconds + " >/dev/null\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            Stopwatch watch = Stopwatch.StartNew();
            // sh hands its redirected stdout pipe to the backgrounded mono; exec sleep keeps the
            // same PID and sends its own output to /dev/null, so only Gallefen holds the pipe.
            using (Process parent = Process.Start(info))
            {
                // ReadToEnd completes only once every writer has closed the pipe, that is when
                // Gallefen exits, within a 60-second limit.
                Assert.True(parent.StandardOutput.ReadToEndAsync().Wait(60000), "Gallefen did not finish");
                server.Close();
                // The parent must also be gone within 5 seconds, so the elapsed time covers both
                // exits.
                Assert.True(parent.WaitForExit(5000));
                return watch.Elapsed;
            }
        }

        /// <summary>
        /// 读日志
        /// </summary>
        /// <returns></returns>
        private static string ReadLog()
        {
            return string.Concat(Directory.GetFiles(_logs).Select(File.ReadAllText));
        }
    }
}
