using System;
using System.Net;
using DownloadAgentHandler;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using static DownloadAgentTests.Fixture;

namespace DownloadAgentTests
{
    [TestClass]
    public class InProcessTest
    {
        // Mono's WCF never dispatches HEAD, so the size is asked of StratusAgent.Invoke_Head, as asset() does for HEAD.
        [TestMethod]
        public void HeadSize()
        {
            WriteOrigin("head", "a.mp4", 300000, 1);
            StartOrigin();
            StratusAgent.DownloadAgentStartup();
            try
            {
                var agent = new StratusAgent();
                Assert.AreEqual(300000, agent.Invoke_Head(Origin, "head", 0, -1, "a.mp4", "t", false));
                Assert.AreEqual(100, agent.Invoke_Head(Origin, "head", 1000, 1100, "a.mp4", "t", false));
                var e = Assert.ThrowsException<WebException>(() => agent.Invoke_Head(Origin, "head", 0, -1, "missing.mp4", "t", false));
                Assert.AreEqual(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
            }
            finally
            {
                StratusAgent.DownloadAgentShutdown();
                StopOrigin();
            }
        }

        [TestMethod]
        public void Installer()
        {
            Assert.AreEqual(0, RunToEnd("mono", "/usr/lib/mono/4.5/installutil.exe DownloadAgent.exe"));
            Assert.AreEqual(0, RunToEnd("mono", "/usr/lib/mono/4.5/installutil.exe /u DownloadAgent.exe"));
        }
    }
}
