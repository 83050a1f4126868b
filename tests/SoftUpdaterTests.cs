/*
 * Tests the updater core: building and loading file version lists, comparing and saving them,
 * reading the version file over HTTP, parsing version behaviour lines and writing logs. NewFolder
 * creates a temp tree that FileVersionListBuilder scans. Its events report the total count, each
 * listed file and the finished list. A local HttpListener answers LoadServer's single request, and
 * the log test works in the LogFiles folder under the base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SoftUpdater.Core;
using Xunit;

namespace Tests
{
    public class SoftUpdaterTests
    {
        /// <summary>
        /// Each call uses a new GUID-named folder holding three files: a.txt, sub/b.dll and c.pdb.
        /// </summary>
        static string NewFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "hello");
            File.WriteAllBytes(Path.Combine(root, "sub", "b.dll"), new byte[] { 0 });
            File.WriteAllText(Path.Combine(root, "c.pdb"), "skipped");
            return root;
        }

        [Fact]
        public void BuildThenLoadLocal()
        {
            var root = NewFolder();
            var builder = new FileVersionListBuilder();
            int max = 0;
            var got = new List<string>();
            FileVersionList built = null;
            builder.MaxValueGet += n => max = n;
            builder.FileGet += got.Add;
            builder.BuildOk += l => built = l;
            builder.Build(root);

            var local = builder.LoadLocal(root);
            // max counts all 3 files while FileGet fires for 2, so c.pdb is counted but left out
            // of the list.
            Assert.Equal(3, max);
            Assert.Equal(2, got.Count);
            // LoadLocal reads back what Build saved, and it equals the list that BuildOk
            // delivered.
            Assert.True(local.Equals(built));
            var dll = local.List.Find(f => f.FileName == "b.dll");
            Assert.Equal("/sub", dll.PathName);
            // The hash is lower-case hex MD5 of the file bytes: 16 bytes become 32 characters.
            Assert.Equal(Convert.ToHexString(MD5.HashData(new byte[] { 0 })).ToLower(), dll.Md5);
            Assert.Equal(32, dll.Md5.Length);

            // A trailing separator on the root must give the same relative paths as before.
            builder.Build(root + Path.DirectorySeparatorChar);
            Assert.True(local.Equals(builder.LoadLocal(root)));
        }

        [Fact]
        public void LoadServerReadsVersionFileOverHttp()
        {
            int port = new Random().Next(20000, 40000);
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                string path = null;
                // Serves exactly one request and records its path, which is read after Join.
                var server = new Thread(() =>
                {
                    var ctx = listener.GetContext();
                    path = ctx.Request.Url.AbsolutePath;
                    // Each line is path|name|md5 and ends with CRLF; root files have an empty
                    // path.
                    var body = Encoding.UTF8.GetBytes("|a.txt|abc\r\n/sub|b.dll|def\r\n");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                });
                server.Start();
                var list = new FileVersionListBuilder().LoadServer($"http://127.0.0.1:{port}/up");
                server.Join();
                // LoadServer appends /FileVersion.txt to the given base URL.
                Assert.Equal("/up/FileVersion.txt", path);
                Assert.Equal(2, list.List.Count);
                Assert.Equal("def", list.List[1].Md5);
            }
        }

        [Fact]
        public void ListEquality()
        {
            FileVersionList Make(params string[] lines)
            {
                var l = new FileVersionList();
                foreach (var line in lines) l.List.Add(FileVersion.CreateFileVersion(line));
                return l;
            }
            // Equality ignores order and treats a backslash path like its forward-slash form. A
            // different MD5 or a different count makes the lists unequal.
            var a = Make("\\sub|b.dll|1", "|a.txt|2");
            Assert.True(a.Equals(Make("|a.txt|2", "/sub|b.dll|1")));
            Assert.False(a.Equals(Make("|a.txt|2", "/sub|b.dll|9")));
            Assert.False(a.Equals(Make("|a.txt|2")));
            // A line with only two fields yields null.
            Assert.Null(FileVersion.CreateFileVersion("a|b"));

            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            a.Save(file);
            // Save writes backslashes as forward slashes, keeps list order and ends each line with
            // CRLF.
            Assert.Equal("/sub|b.dll|1\r\n|a.txt|2\r\n", File.ReadAllText(file));
            a.Clear();
            Assert.Empty(a.List);
        }

        [Fact]
        public void CreateVersionBehavior()
        {
            var five = VersionBehavior.CreateVersionBehavior("host|8080|app.exe|v1|2");
            // Five fields get "Service" added as the sixth, which puts a Service segment in Url.
            // An empty sixth field leaves that segment out, and four fields yield null.
            Assert.Equal("host|8080|app.exe|v1|2|Service", five.ToString());
            Assert.Equal("http://host:8080/Service/UpdaterRoot/v1/", five.Url);
            var six = VersionBehavior.CreateVersionBehavior("host|80|app.exe|v1|1|");
            Assert.Equal("http://host:80/UpdaterRoot/v1/", six.Url);
            Assert.Null(VersionBehavior.CreateVersionBehavior("host|80|app.exe|v1"));
        }

        [Fact]
        public void LogWritesAndRemovesOldLogs()
        {
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFiles");
            Directory.CreateDirectory(logPath);
            // A log named for a long-past date must be removed by the write below.
            var old = Path.Combine(logPath, "20000101.txt");
            File.WriteAllText(old, "old");

            SimpleLogHelper.Write("written");
            VersionBehavior.WriteLog("written later");

            Assert.False(File.Exists(old));
            var today = Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd") + ".txt");
            // WriteLog's line may arrive later, so the file is polled up to 50 times, 100 ms
            // apart.
            for (int i = 0; i < 50 && !File.ReadAllText(today).Contains("written later"); i++) Thread.Sleep(100);
            Assert.Contains(" written" + Environment.NewLine, File.ReadAllText(today));
            Assert.Contains("written later", File.ReadAllText(today));
        }
    }
}
