/*
 * Sets up and tears down what every test class in the assembly shares. Initialize saves any
 * existing settings files, then writes the port, cache and file-logging settings and fills the
 * share folder with seeded random files. Cleanup stops both processes, puts back or deletes the
 * settings files, and removes the work and share folders. Between the two, tests call StartOrigin
 * and StartService, which block until each server answers HTTP, and reach the service through
 * Send, Get and AssetPath. The static service and nginx fields hold the running processes, which
 * the Stop methods end and clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using DownloadAgent;
using DownloadAgentHandler;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace DownloadAgentTests
{
    // Writes the settings files, the share folder and the origin's data that the tests use, and
    // starts and stops DownloadAgent.exe under mono-service and the nginx origin (stubs/nginx.conf).
    [TestClass]
    public static class Fixture
    {
        public const int Port = 46391;
        public const string Origin = "127.0.0.1:46380";
        public const string Share = "media-server.example";
        /// <summary>
        /// The process id in the folder name keeps runs that happen at the same time out of each
        /// other's files.
        /// </summary>
        public static readonly string Work = Path.Combine(Path.GetTempPath(), "DownloadAgentTests-" + Process.GetCurrentProcess().Id);
        public static readonly string Cache = Path.Combine(Work, "cache");
        public static readonly string LogFile = Path.Combine(Work, "agent.log");
        /// <summary>
        /// Paths are built as SettingsFolder + file, so this value has to end with a path
        /// separator.
        /// </summary>
        public static readonly string SettingsFolder = new DrataTecServiceSettingsFileInfo().SettingsFolder;
        // The share \\media-server.example\proxy, as MONO_IOMAP=all reads it.
        public static readonly string ShareFolder = "/" + Share + "/proxy";
        /// <summary>
        /// The files that Initialize backs up and Cleanup restores.
        /// </summary>
        static readonly string[] SettingsFiles = { "DownloadAgent.xml", "DrataTecService.xml", "StratusAgent.xml" };
        /// <summary>
        /// Raw bytes of each settings file that existed before the run; Cleanup deletes any file
        /// that is missing from this table.
        /// </summary>
        static readonly Dictionary<string, byte[]> savedSettings = new Dictionary<string, byte[]>();
        static Process service, nginx;

        [AssemblyInitialize]
        public static void Initialize(TestContext context)
        {
            // The existing settings are read before any are overwritten, so Cleanup can restore
            // the user's files.
            Directory.CreateDirectory(SettingsFolder);
            foreach (string file in SettingsFiles)
                if (File.Exists(SettingsFolder + file))
                    savedSettings[file] = File.ReadAllBytes(SettingsFolder + file);

            Directory.CreateDirectory(Work);
            // Moves the service off its default port, which StartAndStop shows is 46351.
            DrataTecServiceSettingsIO.SaveSettings(new DrataTecServiceSettings { Port = Port });
            WriteStratusSettings(Cache, 100);
            var log = new DownloadAgentSettings();
            // Logging goes to LogFile at Information level so ReadLog can find the service's
            // messages.
            log.Log.ModeAsInt = (int)DownloadAgentUtilities.Logger.LoggingMode.File;
            log.Log.LogFileName = LogFile;
            log.Log.FilterLevelAsInt = (int)SourceLevels.Information;
            using (var stream = File.Create(SettingsFolder + "DownloadAgent.xml"))
                new XmlSerializer(typeof(DownloadAgentSettings)).Serialize(stream, log);

            // For i = 2 this writes a 600000-byte proxy.mp4; each idx file is 5000 bytes. Seeding
            // with i makes the two folders hold different data.
            for (int i = 1; i <= 2; i++)
            {
                WriteFile(Path.Combine(ShareFolder, "guid" + i, "proxy.mp4"), 300000 * i, i);
                WriteFile(Path.Combine(ShareFolder, "guid" + i, "proxy_mp4.idx"), 5000, i);
            }
        }

        [AssemblyCleanup]
        public static void Cleanup()
        {
            StopService();
            StopOrigin();
            foreach (string file in SettingsFiles)
            {
                if (savedSettings.ContainsKey(file))
                    File.WriteAllBytes(SettingsFolder + file, savedSettings[file]);
                else
                    File.Delete(SettingsFolder + file);
            }
            // The share folder's parent is removed too, so the whole /media-server.example tree
            // goes.
            Directory.Delete(Work, true);
            Directory.Delete(Path.GetDirectoryName(ShareFolder), true);
        }

        public static void WriteStratusSettings(string storagePath, long storageSizeInMB)
        {
            StratusAgentSettingsIO.SaveSettings(new StratusAgentSettings { storagePath = storagePath, LocalServer = Share, storageSizeInMB = storageSizeInMB });
        }

        public static byte[] WriteFile(string path, int length, int seed)
        {
            var bytes = new byte[length];
            // The same seed and length give the same bytes, but callers compare against the
            // returned array.
            new Random(seed).NextBytes(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        public static byte[] WriteOrigin(string guid, string name, int length, int seed)
        {
            // Goes under the origin folder that StartOrigin passes to nginx with -p.
            return WriteFile(Path.Combine(Work, "origin", "proxy", guid, name), length, seed);
        }

        // The service's log, which the service may still be writing.
        public static string ReadLog()
        {
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Half-open range: Slice(b, 1000, 5000) copies 4000 bytes, from index 1000 through 4999.
        /// </summary>
        public static byte[] Slice(byte[] bytes, int from, int to)
        {
            var slice = new byte[to - from];
            Array.Copy(bytes, from, slice, 0, slice.Length);
            return slice;
        }

        public static Process Run(string file, string args, StringBuilder output = null)
        {
            // The working directory is the test output folder, so relative names such as
            // DownloadAgent.exe resolve there.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            // The handler runs on a thread-pool thread, so appends are locked; stderr is read but
            // discarded.
            process.OutputDataReceived += (sender, e) => { if (output != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        // Runs a command to its end and returns what it printed; it must exit with 0.
        public static string RunToEnd(string file, string args)
        {
            var output = new StringBuilder();
            using (var process = Run(file, args, output))
            {
                // Two minutes at most; on timeout the assertion fails and the process is disposed.
                Assert.IsTrue(process.WaitForExit(120000), file + " did not end");
                process.WaitForExit(); // lets the last output lines arrive
                Assert.AreEqual(0, process.ExitCode, file + " " + args + ": " + output);
                return output.ToString();
            }
        }

        public static void StartOrigin()
        {
            // nginx needs this temp folder under its prefix before it starts.
            Directory.CreateDirectory(Path.Combine(Work, "origin", "temp"));
            nginx = Run("nginx", "-p " + Path.Combine(Work, "origin") + " -c " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nginx.conf"));
            WaitUntil(() => Answers("http://" + Origin + "/"));
        }

        public static void StopOrigin()
        {
            if (nginx == null)
                return;
            // Waiting for the exit frees the port before a later StartOrigin binds it again.
            nginx.Kill();
            nginx.WaitForExit();
            nginx = null;
        }

        public static void StartService()
        {
            // The lock file in Work keeps this instance apart from any other mono-service run,
            // such as the failing start in ServiceTest.
            service = Run("mono-service", "--debug -l:" + Path.Combine(Work, "service.lock") + " DownloadAgent.exe");
            WaitUntil(() => Answers("http://localhost:" + Port + "/DownloadAgent/Dummy/status"));
        }

        // SIGTERM, as a service manager or Ctrl+C would end mono-service.
        public static void StopService()
        {
            if (service == null)
                return;
            // RunToEnd asserts that kill exited with 0, then the service gets 30 seconds to shut
            // down.
            RunToEnd("kill", "-TERM " + service.Id);
            Assert.IsTrue(service.WaitForExit(30000), "the service did not stop");
            service = null;
        }

        // Waits for a server to answer, or for a cache write, which a job makes after its bytes are handed to the reader.
        public static void WaitUntil(Func<bool> condition)
        {
            // Up to 150 tries 200 ms apart, about 30 seconds; the last check decides the
            // assertion.
            for (int i = 0; i < 150 && !condition(); i++)
                Thread.Sleep(200);
            Assert.IsTrue(condition());
        }

        static bool Answers(string url)
        {
            try
            {
                using (WebRequest.Create(url).GetResponse())
                    return true;
            }
            catch (WebException e)
            {
                // An error status such as 404 still means the server is up; only a failure with no
                // response, such as a refused connection, counts as not ready.
                return e.Response != null;
            }
        }

        public static int Send(string method, string path, out byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://localhost:" + Port + "/DownloadAgent/" + path);
            request.Method = method;
            // A POST gets a declared empty body, so the request is sent without writing a request
            // stream.
            if (method == "POST")
            {
                request.ContentType = "application/octet-stream";
                request.ContentLength = 0;
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                body = ms.ToArray();
                return (int)response.StatusCode;
            }
        }

        public static string AssetPath(string server, string guid, string name, long byteIn, long byteOut, string token, bool nocache = false)
        {
            // Tests pass -1 for byteOut to read to the end of the file, and nocache is sent as
            // lowercase true or false.
            return "Stratus/asset/" + server + "/" + guid + "/?in=" + byteIn + "&out=" + byteOut + "&name=" + name + "&cache_token=" + token + "&nocache=" + (nocache ? "true" : "false");
        }

        public static byte[] Get(string path)
        {
            byte[] body;
            // The path is the failure message, so a failed assertion shows which request went
            // wrong.
            Assert.AreEqual(200, Send("GET", path, out body), path);
            return body;
        }
    }
}
