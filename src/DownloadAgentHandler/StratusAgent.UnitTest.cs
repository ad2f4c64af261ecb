/*
 * Exercises the agent against a file share. It lists the proxy files found in the share's folders
 * and gets each file's size using eight parallel workers. Then, again with eight workers, it reads
 * every file under 50 MiB in 256 KiB chunks and flushes the cache now and then. Each test starts
 * and stops the static cache manager around its own agent.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Threading;
using System.Threading.Tasks;

using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace DownloadAgentHandler
{
    [TestClass]
    public class StratusAgentTest
    {
        private StratusAgent agent;

        [TestInitialize]
        public void Initialize()
        {
            // Startup must run before any agent call, because the cache manager is static and is
            // created there.
            StratusAgent.DownloadAgentStartup();
            agent = new StratusAgent();
        }

        [TestCleanup]
        public void Cleanup()
        {
            agent = null;
            StratusAgent.DownloadAgentShutdown();
        }

        [TestMethod]
        public void TestCacheManager()
        {
            string server = "media-server.example";
            DownloadAgent.Utility.WNetAddConnection2(@"\\" + server + @"\proxy", "PASSWORD_PLACEHOLDER", "USER_PLACEHOLDER");

            // create test files list
            List<TestFileInfo> files = new List<TestFileInfo>();
            string[] serverDirs = Directory.GetDirectories(@"\\" + server + @"\proxy");
            for (int i = 0; i < serverDirs.Length; i++)
            {
                if (File.Exists(Path.Combine(serverDirs[i], "proxy.mp4")))
                    files.Add(new TestFileInfo() { guid = Path.GetFileName(serverDirs[i]), filename = "proxy.mp4", length = -1 });

                if (File.Exists(Path.Combine(serverDirs[i], "proxy_mp4.idx")))
                    files.Add(new TestFileInfo() { guid = Path.GetFileName(serverDirs[i]), filename = "proxy_mp4.idx", length = -1 });
            }

            // Workers share idx and take indices by atomic decrement, from Count - 1 down to 0. A
            // negative value ends a worker, so each file is handled only once.
            int idx = files.Count;
            Parallel.For(0, 8, pal =>
                {
                    while (true)
                    {
                        int h = Interlocked.Decrement(ref idx);
                        if (h < 0)
                            break;

                        try
                        {
                            // The byte range 0 to -1 is the form the agent itself uses to ask for
                            // a file's total size.
                            files[h].length = agent.Invoke_Head(server, files[h].guid, 0, -1, files[h].filename, DateTime.UtcNow.ToString("yyyy-MM-ddThh:mm:ss.fffffffzzz"), false);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                });

            idx = files.Count;
            Parallel.For(0, 8, pal =>
                {
                    while (true)
                    {
                        int h = Interlocked.Decrement(ref idx);
                        if (h < 0)
                            break;

                        try
                        {
                            // Files of 52,428,800 bytes or more are skipped. A file whose size is
                            // -1 reads nothing, since the loop below does not run.
                            if (files[h].length >= 50 * 1024 * 1024)
                                continue;

                            long offset = 0;
                            while (offset < files[h].length)
                            {
                                long len = 256 * 1024;
                                MemoryStream ms = agent.Invoke_Read(server, files[h].guid, offset, offset + len, files[h].filename, DateTime.UtcNow.ToString("yyyy-MM-ddThh:mm:ss.fffffffzzz"), false);
                                // A chunk shorter than requested marks the end; a 600 KiB file
                                // reads 256, 256 and then 88 KiB, then stops.
                                if (ms.Length < len)
                                    break;

                                offset += ms.Length;
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        // Flushes after every index that is divisible by 10.
                        if(h%10==0)
                            agent.Invoke_Flush();
                    }
                });
        }

        internal class TestFileInfo
        {
            public string guid;
            public string filename;
            public long length;
        }
    }
}
