using System.Collections.Generic;
using System.IO;
using DownloadAgent;
using DownloadAgentHandler;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using static DownloadAgentTests.Fixture;

namespace DownloadAgentTests
{
    [TestClass]
    public class CacheRulesTest
    {
        // With a cache token, CacheManager.Read widens the missing ranges to whole pages through Extend.
        [TestMethod]
        public void RangeSetExtend()
        {
            var one = new RangeSet();
            one.Insert(new Range(10, 20));
            Assert.IsTrue(one.Extend(new Range(0, 30)).Equals(new List<Range> { new Range(0, 30) }));

            var three = new RangeSet();
            three.Insert(new Range(10, 20));
            three.Insert(new Range(30, 40));
            three.Insert(new Range(50, 60));
            Assert.IsTrue(three.Extend(new Range(5, 70)).Equals(new List<Range> { new Range(5, 20), new Range(30, 40), new Range(50, 70) }));
        }

        // At a restart, a file whose length disagrees with cache_info.xml is dropped; the others count.
        [TestMethod]
        public void AssetReloadChecksFiles()
        {
            string dir = Path.Combine(Work, "reload");
            var asset = new Asset(new CacheStatistics(), "reload", dir);
            Assert.IsTrue(asset.WriteToCache("kept", new Range(0, 100), "t", "", new MemoryStream(new byte[100])));
            Assert.IsTrue(asset.WriteToCache("cut", new Range(0, 50), "t", "", new MemoryStream(new byte[50])));
            asset.Dispose();
            using (var stream = File.OpenWrite(Path.Combine(dir, "cut")))
                stream.SetLength(20);

            var stats = new CacheStatistics();
            var reloaded = new Asset(stats, "reload", dir);
            Assert.AreEqual(100, stats.TotalCachedSize);
            Assert.IsFalse(File.Exists(Path.Combine(dir, "cut")));
            string etag;
            var ms = new MemoryStream();
            ms.SetLength(100);
            Assert.AreEqual(0, reloaded.ReadFromCache("cut", new Range(0, 50), "t", out etag, ms).Count);
            Assert.AreEqual(1, reloaded.ReadFromCache("kept", new Range(0, 100), "t", out etag, ms).Count);
        }

        // The first write under a new token records its ETAG, so another range with the same token and ETAG joins it.
        [TestMethod]
        public void NewTokenKeepsETag()
        {
            var asset = new Asset(new CacheStatistics(), "etag", Path.Combine(Work, "etag"));
            Assert.IsTrue(asset.WriteToCache("f", new Range(0, 100), "t", "\"e\"", new MemoryStream(new byte[100])));
            Assert.IsTrue(asset.WriteToCache("f", new Range(100, 200), "t", "\"e\"", new MemoryStream(new byte[100])));
            string etag;
            var ms = new MemoryStream();
            ms.SetLength(200);
            Assert.IsTrue(asset.ReadFromCache("f", new Range(0, 200), "t", out etag, ms).Equals(new List<Range> { new Range(0, 200) }));
            Assert.AreEqual("\"e\"", etag);
        }

        // A storagePath that is not rooted is blanked, which turns the cache off.
        [TestMethod]
        public void UnrootedStoragePathIsBlanked()
        {
            WriteStratusSettings("relative", 100);
            try
            {
                Assert.AreEqual("", StratusAgentSettingsIO.LoadSettings().storagePath);
            }
            finally
            {
                WriteStratusSettings(Cache, 100);
            }
        }
    }
}
