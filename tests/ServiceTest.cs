/*
 * Drives the running service end to end, as its users reach it. ClassInitialize starts the nginx
 * origin and then the service once for the class, and the tests call it through Fixture's Send and
 * Get. They create origin files with WriteOrigin and inspect the cache folder under Cache. Several
 * tests stop the service, rewrite StratusAgent.xml and restart it; each restores the Cache
 * settings and a running service in a finally block, so later tests still find it. Cache files
 * appear only after the response, so tests poll with WaitUntil.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using DownloadAgent;
using DownloadAgentHandler;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using static DownloadAgentTests.Fixture;

namespace DownloadAgentTests
{
    // DownloadAgent.exe as its users run it: under mono-service, over HTTP on localhost, with the nginx origin.
    [TestClass]
    public class ServiceTest
    {
        [ClassInitialize]
        public static void ClassInitialize(TestContext context)
        {
            StartOrigin();
            StartService();
        }

        [ClassCleanup]
        public static void ClassCleanup()
        {
            StopService();
            StopOrigin();
        }

        [TestMethod]
        public void StartAndStop()
        {
            byte[] body;
            Assert.AreEqual(200, Send("GET", "Dummy/status", out body));

            // With the file deleted, LoadSettings returns the default port 46351 and writes it
            // back to disk. SaveSettings then puts the test port back.
            string file = SettingsFolder + "DrataTecService.xml";
            File.Delete(file);
            Assert.AreEqual(46351, DrataTecServiceSettingsIO.LoadSettings().Port);
            Assert.IsTrue(File.ReadAllText(file).Contains("<Port>46351</Port>"));
            DrataTecServiceSettingsIO.SaveSettings(new DrataTecServiceSettings { Port = Port });

            WriteOrigin("stop", "a.mp4", 100000, 1);
            // After the GET, cache_info.xml does not exist yet; it is written at shutdown and then
            // records the token t.
            Get(AssetPath(Origin, "stop", "a.mp4", 10, 20, "t"));
            string info = Path.Combine(Cache, Origin, "stop", "cache_info.xml");
            Assert.IsFalse(File.Exists(info));
            StopService();
            Assert.IsTrue(File.ReadAllText(info).Contains("<CacheToken>t</CacheToken>"));

            // A handler that cannot start (its cache folder lies under a file) fails the start, and the log tells why.
            WriteStratusSettings(Path.Combine(LogFile, "cache"), 100);
            // A lock file of its own stops this attempt from clashing with the service.lock
            // instance that was just stopped.
            var failed = Run("mono-service", "--debug -l:" + Path.Combine(Work, "failed.lock") + " DownloadAgent.exe");
            try
            {
                Assert.IsTrue(failed.WaitForExit(30000), "the service runs on with no handler");
                StringAssert.Contains(ReadLog(), "System.IO.IOException");
            }
            finally
            {
                // The finally block kills a start that hangs, restores the real cache path and
                // starts the service, so the rest of the class can run.
                if (!failed.HasExited)
                    failed.Kill();
                WriteStratusSettings(Cache, 100);
                StartService();
            }
        }

        [TestMethod]
        public void Status()
        {
            StringAssert.Contains(Encoding.UTF8.GetString(Get("Dummy/status")), "Called: DummyAgent.status");
            StringAssert.Contains(Encoding.UTF8.GetString(Get("Stratus/status")), "Called: StratusAgent.status");
        }

        [TestMethod]
        public void AssetGet()
        {
            byte[] v1 = WriteOrigin("get", "proxy.mp4", 300000, 1);
            CollectionAssert.AreEqual(Slice(v1, 1000, 5000), Get(AssetPath(Origin, "get", "proxy.mp4", 1000, 5000, "a")));
            // out=-1 reads to the end: 300000 - 100000 = 200000 bytes.
            CollectionAssert.AreEqual(Slice(v1, 100000, 300000), Get(AssetPath(Origin, "get", "proxy.mp4", 100000, -1, "a")));
            string file = Path.Combine(Cache, Origin, "get", "proxy.mp4");
            // The cached file reaches the full 300000 bytes, but only the two requested ranges are
            // compared.
            WaitUntil(() => File.Exists(file) && new FileInfo(file).Length == 300000);
            byte[] cached = File.ReadAllBytes(file);
            CollectionAssert.AreEqual(Slice(v1, 1000, 5000), Slice(cached, 1000, 5000));
            CollectionAssert.AreEqual(Slice(v1, 100000, 300000), Slice(cached, 100000, 300000));

            // The origin now holds v2. Token a still returns v1 from the cache, while nocache=true
            // or the new token b returns v2.
            byte[] v2 = WriteOrigin("get", "proxy.mp4", 300000, 2);
            CollectionAssert.AreEqual(Slice(v1, 1000, 5000), Get(AssetPath(Origin, "get", "proxy.mp4", 1000, 5000, "a")));
            CollectionAssert.AreEqual(Slice(v2, 1000, 5000), Get(AssetPath(Origin, "get", "proxy.mp4", 1000, 5000, "a", true)));
            CollectionAssert.AreEqual(Slice(v2, 1000, 5000), Get(AssetPath(Origin, "get", "proxy.mp4", 1000, 5000, "b")));

            // An origin that ignores Range answers 200 with the whole file, and no Content-Range.
            byte[] whole = WriteOrigin("whole", "proxy.mp4", 300000, 3);
            CollectionAssert.AreEqual(Slice(whole, 1000, 5000), Get(AssetPath(Origin, "whole", "proxy.mp4", 1000, 5000, "a")));
        }

        // Mono's WCF never dispatches HEAD, so the size is asked of StratusAgent.Invoke_Head, as asset() does for HEAD.
        [TestMethod]
        public void HeadSize()
        {
            WriteOrigin("head", "a.mp4", 300000, 1);
            StratusAgent.DownloadAgentStartup();
            try
            {
                var agent = new StratusAgent();
                // in=1000 and out=1100 give a size of 1100 - 1000 = 100.
                Assert.AreEqual(300000, agent.Invoke_Head(Origin, "head", 0, -1, "a.mp4", "t", false));
                Assert.AreEqual(100, agent.Invoke_Head(Origin, "head", 1000, 1100, "a.mp4", "t", false));
                // A missing origin file comes out as a WebException that carries the 404 response.
                var e = Assert.ThrowsException<WebException>(() => agent.Invoke_Head(Origin, "head", 0, -1, "missing.mp4", "t", false));
                Assert.AreEqual(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
            }
            finally
            {
                StratusAgent.DownloadAgentShutdown();
            }
        }

        [TestMethod]
        public void LocalServerShare()
        {
            byte[] share = File.ReadAllBytes(Path.Combine(ShareFolder, "guid2", "proxy_mp4.idx"));
            // Naming the share as the server serves the file from ShareFolder, with an empty cache
            // token.
            CollectionAssert.AreEqual(share, Get(AssetPath(Share, "guid2", "proxy_mp4.idx", 0, -1, "")));
        }

        [TestMethod]
        public void CurrentSettings()
        {
            var xml = new XmlDocument();
            xml.LoadXml(Encoding.UTF8.GetString(Get("Stratus/current_settings")));
            Assert.AreEqual(Cache, xml.DocumentElement["storagePath"].InnerText);
            Assert.AreEqual(Share, xml.DocumentElement["LocalServer"].InnerText);
        }

        [TestMethod]
        public void DeleteCache()
        {
            WriteOrigin("delete", "a.mp4", 10000, 1);
            // The test waits for cache_info.xml so the asset folder exists before the DELETE;
            // checking that the folder is gone proves the cache was cleared.
            Get(AssetPath(Origin, "delete", "a.mp4", 0, -1, "t"));
            WaitUntil(() => File.Exists(Path.Combine(Cache, Origin, "delete", "cache_info.xml")));
            byte[] body;
            Assert.AreEqual(200, Send("DELETE", "Stratus/cache", out body));
            Assert.IsFalse(Directory.Exists(Path.Combine(Cache, Origin, "delete")));
        }

        [TestMethod]
        public void RestartAndLimit()
        {
            byte[] data = WriteOrigin("restart", "a.mp4", 100000, 1);
            // Once the service restarts with the origin stopped, the range 5000 to 9000 can only
            // come from the cache reloaded from disk.
            Get(AssetPath(Origin, "restart", "a.mp4", 5000, 9000, "t"));
            StopService();
            StopOrigin();
            StartService();
            try
            {
                CollectionAssert.AreEqual(Slice(data, 5000, 9000), Get(AssetPath(Origin, "restart", "a.mp4", 5000, 9000, "t")));
            }
            finally
            {
                // The origin is restarted even if the read fails, because the rest of the class
                // needs it.
                StartOrigin();
            }

            string limited = Path.Combine(Work, "limited");
            WriteOrigin("old", "a.mp4", 600000, 1);
            WriteOrigin("new", "a.mp4", 600000, 2);
            StopService();
            // A 1 MB limit cannot hold two 600000-byte files, so caching new has to remove old.
            WriteStratusSettings(limited, 1);
            StartService();
            try
            {
                Get(AssetPath(Origin, "old", "a.mp4", 0, -1, "t"));
                WaitUntil(() => File.Exists(Path.Combine(limited, Origin, "old", "cache_info.xml")));
                Get(AssetPath(Origin, "new", "a.mp4", 0, -1, "t"));
                Assert.IsFalse(Directory.Exists(Path.Combine(limited, Origin, "old")));
                Assert.AreEqual(600000, new FileInfo(Path.Combine(limited, Origin, "new", "a.mp4")).Length);
            }
            finally
            {
                StopService();
                WriteStratusSettings(Cache, 100);
                StartService();
            }
        }

        [TestMethod]
        public void Errors()
        {
            byte[] body;
            // The name .. is rejected with 500 and the message "Invalid value: ..".
            Assert.AreEqual(500, Send("GET", AssetPath(Origin, "errors", "..", 0, -1, ""), out body));
            StringAssert.Contains(Encoding.UTF8.GetString(body), "Invalid value: ..");
            Assert.AreEqual(404, Send("GET", AssetPath(Origin, "errors", "missing.mp4", 0, -1, ""), out body));
            // The asset path answers POST with 500, not 405.
            Assert.AreEqual(500, Send("POST", AssetPath(Origin, "errors", "missing.mp4", 0, -1, ""), out body));
            StringAssert.Contains(Encoding.UTF8.GetString(body), "Invalid request method.");
        }

        [TestMethod]
        public void FileLogging()
        {
            WriteOrigin("log", "a.mp4", 1000, 1);
            Get(AssetPath(Origin, "log", "a.mp4", 0, -1, ""));
            // The log line names the asset by StratusAgent.MakeAssetId, so the expected text is
            // built with the same call.
            StringAssert.Contains(ReadLog(), "[CacheManager] Read: " + StratusAgent.MakeAssetId(Origin, "log"));
        }

        [TestMethod]
        public void Installer()
        {
            // installutil must exit with 0 for both install and uninstall, and its output must
            // show the OnCommitted and OnAfterUninstall steps ran.
            StringAssert.Contains(RunToEnd("mono", "/usr/lib/mono/4.5/installutil.exe DownloadAgent.exe"), "OnCommitted");
            StringAssert.Contains(RunToEnd("mono", "/usr/lib/mono/4.5/installutil.exe /u DownloadAgent.exe"), "OnAfterUninstall");
        }
    }
}
