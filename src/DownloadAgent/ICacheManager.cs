/*
 * Cache manager operations keyed by asset id and cache directory: registering an asset, Head and
 * Read calls that take a URL, a byte window, a cache token and a no-cache flag, and clearing all
 * cache.
 */
namespace DownloadAgent
{
    public interface ICacheManager
    {
        void AddAsset(string AssetId, string CacheDir);
        long Head(string AssetId, string CacheDir, string FileName, string HttpUrl, long OffsetIn, long OffsetOut, string CacheToken, bool NoCache);
        System.IO.MemoryStream Read(string AssetId, string CacheDir, string FileName, string HttpUrl, long OffsetIn, long OffsetOut, string CacheToken, bool NoCache);
        bool ClearAllCache();
        void Dispose();
    }

}
