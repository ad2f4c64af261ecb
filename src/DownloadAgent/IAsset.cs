/*
 * Contract for one cached asset. It covers a lock flag with Lock and Unlock, a last-used time and
 * a cached size. It also holds per-file metadata (original size, update time, ETag) and
 * range-based reads and writes between the cache and a MemoryStream. ReadFromCache returns a
 * RangeSet and passes the stored ETag back through its out parameter.
 */
using System;
using System.Threading;

namespace DownloadAgent
{
    public interface IAsset : IDisposable
    {
        string AssetId { get; }

        DateTime LastUsedTime { get; }
        bool IsLocked { get; }
        long CachedSize { get; }
        void Lock();
        void Unlock();

        void UpdateLastUsedTime();

        long GetOriginalFileSize(string FileName, string cache_token);
        void SetOriginalFileSize(string FileName, long OriginalFileSize, string cache_token);
        
        DateTime GetOriginalFileUpdateTime(string FileName);
        void SetOriginalFileUpdateTime(string FileName, DateTime OriginalFileUpdateTime);
        
        String GetOriginalFileETAG(string FileName);
        void SetOriginalFileETAG(string FileName, String OriginalFileETAG);
        
        RangeSet ReadFromCache(string FileName, Range range, string cache_token, out string etag, System.IO.MemoryStream ms);
        bool WriteToCache(string FileName, Range range, string cache_token, string etag, System.IO.MemoryStream ms);
        
        void DeleteCacheDir();
		
        void FlushCacheInfo();
    }
}
