/*
 * Caches byte ranges of one asset's files in a directory of its own, and keeps a dictionary keyed
 * by file name that records each file's transferred ranges, original size, update time, ETAG and
 * cache token. The constructor loads the saved XML. It then drops every entry whose file length on
 * disk differs from the end of its transferred ranges, and adds the remaining bytes to both this
 * asset's count and the shared count. Reads and writes run under a reader-writer lock. A write
 * resets the entry when the token or ETAG changes, checks shared free space, writes the bytes at
 * their offset and records the range. Dispose saves the bookkeeping and gives this asset's bytes
 * back to the shared total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using DownloadAgentUtilities;

namespace DownloadAgent
{
    public class Asset : IAsset, IDisposable
    {
        /// <summary>
        /// Shared counters across assets. Every change to m_CachedSize is mirrored here, so the
        /// shared total moves in step with this asset's count.
        /// </summary>
        CacheStatistics m_Stats;
        String m_AssetId;
        /// <summary>
        /// An empty string turns disk caching off: the constructor loads and checks nothing,
        /// WriteToCache returns false, and Dispose and the delete methods leave the disk alone.
        /// </summary>
        String m_CacheDir;
        DateTime m_LastUsedTime;
        /// <summary>
        /// Maps a file name, relative to m_CacheDir, to its bookkeeping. The public methods reach
        /// it under m_rwlock.
        /// </summary>
        Dictionary<String, CacheFileInfo> m_CacheInfo;

        public String AssetId { get { return m_AssetId; } }
        public DateTime LastUsedTime { get { return m_LastUsedTime; } }
        /// <summary>
        /// Lock calls minus Unlock calls, changed with Interlocked so threads need no other guard;
        /// IsLocked is true while any holder remains.
        /// </summary>
        int m_LockCount;

        /// <summary>
        /// Bytes of this asset's files that the size counts have accepted. It is added to with
        /// Interlocked.Add and zeroed under the write lock.
        /// </summary>
        long m_CachedSize;
        ReaderWriterLockSlim m_rwlock;
        public bool IsLocked { get { return m_LockCount > 0; } }
        public long CachedSize { get { return m_CachedSize; } }

        public Asset(CacheStatistics stats, String assetId, String cacheDir)
        {
            m_rwlock = new ReaderWriterLockSlim();
            
            m_Stats = stats;
            m_AssetId = assetId;
            m_CacheDir = cacheDir;
            m_LastUsedTime = DateTime.UtcNow;
            m_CacheInfo = new Dictionary<string, CacheFileInfo>();

            if (m_CacheDir.Length > 0)
            {
                if (!Directory.Exists(m_CacheDir)) Directory.CreateDirectory(m_CacheDir);                
                // Fills m_CacheInfo from cache_info.xml when that file exists; an unreadable file
                // leaves the dictionary empty.
                Deserialize();

                // Keys are collected here and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                List<String> deletedList = new List<String>();

                // check cache validity
                foreach (KeyValuePair<String, CacheFileInfo> item in m_CacheInfo)
                {
                    String fullpath = System.IO.Path.Combine(m_CacheDir, item.Key);
                    // The expected file length is the end of WholeRange. For example, ranges
                    // ending at 100 and 300 give 300, since writing at an offset past the end
                    // extends the file.
                    long transferredSize = item.Value.TransferredMap.Count > 0 ? item.Value.TransferredMap.WholeRange.end : 0;
                    // An entry with no transferred bytes keeps its size, ETAG and token, but any
                    // leftover file is deleted and nothing is added to the counts.
                    if (transferredSize == 0)
                    {
                        if (File.Exists(fullpath)) 
                            try 
                            { 
                                File.Delete(fullpath); 
                            } 
                                catch 
                            { }
                    }
                    else
                    {
                        bool agreed = false;
                        try
                        {
                            FileInfo fi = new FileInfo(fullpath);
                            // Only a file whose length equals the recorded end is counted. A
                            // missing file makes FileInfo.Length throw, and that path ends in
                            // removal.
                            if (fi.Length == transferredSize)
                            {
                                Interlocked.Add(ref m_CachedSize, fi.Length);
                                m_Stats.AddTotalCachedSize(fi.Length);
                                agreed = true;
                            }
                        }
                        catch
                        {
                        }

                        // A mismatched or missing file loses both its entry and its file, so after
                        // startup no entry claims bytes that the check did not find on disk.
                        if (!agreed)
                        {
                            deletedList.Add(item.Key);
                            try
                            {
                                File.Delete(fullpath);
                            }
                            catch
                            { }
                        }
                    }
                }

                foreach (String item in deletedList) m_CacheInfo.Remove(item);
            }
        }

        //finalizer
        ~Asset() {            
        }

        /// <summary>
        /// Saves under the write lock, then clears the dictionary and gives this asset's bytes back
        /// to the shared total. The lock is disposed last, so no other member may be called
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            using (WriterLockAutoExitWrapper wrapper = new WriterLockAutoExitWrapper(m_rwlock))
            {
                if (m_CacheDir.Length > 0)
                {
                    Serialize();
                    m_CacheInfo.Clear();
                    m_Stats.AddTotalCachedSize(-m_CachedSize);
                    m_CachedSize = 0;
                }
            }

            m_rwlock.Dispose();
        }

        /// <summary>
        /// Lock and Unlock only count holders and never take m_rwlock. Calls must be paired, or
        /// IsLocked stays true.
        /// </summary>
        public void Lock()
        {
            Interlocked.Increment(ref m_LockCount);
        }

        public void Unlock()
        {
            Interlocked.Decrement(ref m_LockCount);
        }

        public void UpdateLastUsedTime()
        {
            m_LastUsedTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the stored size only when the entry exists and was recorded under the same cache
        /// token; otherwise it returns -1.
        /// </summary>
        public long GetOriginalFileSize(String FileName, String cache_token)
        {
            using (ReaderLockAutoExitWrapper wrapper = new ReaderLockAutoExitWrapper(m_rwlock))
            {
                CacheFileInfo info;
                if (m_CacheInfo.TryGetValue(FileName, out info) && info.CacheToken == cache_token)
                {
                    return info.OriginalFileSize;
                }
            }

            return -1;
        }

        /// <summary>
        /// A token change wipes the entry through InitializeInfo before the size is set, so ranges
        /// cached under an old token are not mixed with the new one.
        /// </summary>
        public void SetOriginalFileSize(String FileName, long OriginalFileSize, String cache_token)
        {
            using (WriterLockAutoExitWrapper wrapper = new WriterLockAutoExitWrapper(m_rwlock))
            {
                CacheFileInfo info;
                if (!m_CacheInfo.TryGetValue(FileName, out info))
                {
                    info = new CacheFileInfo();
                    m_CacheInfo.Add(FileName, info);
                }
                if (info.CacheToken != cache_token)
                {
                    info.InitializeInfo();
                    info.CacheToken = cache_token;
                }
                info.OriginalFileSize = OriginalFileSize;
            }
        }

        /// <summary>
        /// Unlike the size, the update time is returned whatever the cache token; a missing entry
        /// gives DateTime.MinValue.
        /// </summary>
        public DateTime GetOriginalFileUpdateTime(String FileName)
        {
            using (ReaderLockAutoExitWrapper wrapper = new ReaderLockAutoExitWrapper(m_rwlock))
            {
                CacheFileInfo info;
                if (m_CacheInfo.TryGetValue(FileName, out info))
                {
                    return info.OriginalFileUpdateTime;
                }
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Creates the entry if needed, and leaves its token and ranges as they are.
        /// </summary>
        public void SetOriginalFileUpdateTime(String FileName, DateTime OriginalFileUpdateTime)
        {
            using (WriterLockAutoExitWrapper wrapper = new WriterLockAutoExitWrapper(m_rwlock))
            {
                CacheFileInfo info;
                if (!m_CacheInfo.TryGetValue(FileName, out info))
                {
                    info = new CacheFileInfo();
                    m_CacheInfo.Add(FileName, info);
                }
                info.OriginalFileUpdateTime = OriginalFileUpdateTime;
            }
        }

        /// <summary>
        /// Returned whatever the cache token; a missing entry gives an empty string.
        /// </summary>
        public String GetOriginalFileETAG(String FileName)
        {
            using (ReaderLockAutoExitWrapper wrapper = new ReaderLockAutoExitWrapper(m_rwlock))
            {
                CacheFileInfo info;
                if (m_CacheInfo.TryGetValue(FileName, out info))
                {
                    return info.OriginalFileETAG;
                }
            }

            return "";
        }

        public void SetOriginalFileETAG(String FileName, String OriginalFileETAG)
        {
            using (WriterLockAutoExitWrapper wrapper = new WriterLockAutoExitWrapper(m_rwlock))
            {
                CacheFileInfo info;
                if (!m_CacheInfo.TryGetValue(FileName, out info))
                {
                    info = new CacheFileInfo();
                    m_CacheInfo.Add(FileName, info);
                }
                info.OriginalFileETAG = OriginalFileETAG;
            }
        }

        /// <summary>
        /// Under the read lock, copies the cached parts of range into ms's buffer and returns the
        /// parts found. Each part lands at its offset from range.start: with range starting at
        /// 1000, a part at 1200 with count 300 fills buffer indexes 200 to 499. The buffer of ms
        /// must therefore already span the whole range.
        /// </summary>
        RangeSet SubReadFromCache(String FileName, Range range, String cache_token, out String etag, MemoryStream ms)
        {
            RangeSet readRangeSet;

            String cachedETAG = "";
            using (ReaderLockAutoExitWrapper wrapper = new ReaderLockAutoExitWrapper(m_rwlock))
            {
                CacheFileInfo info;
                if (m_CacheInfo.TryGetValue(FileName, out info))
                {
                    // An empty token serves any entry. A non-empty token serves only a matching
                    // entry, and a mismatch yields no ranges.
                    if (!String.IsNullOrEmpty(cache_token))
                    {
                        if (info.CacheToken == cache_token)
                        {
                            readRangeSet = info.TransferredMap.Trim(range);
                            cachedETAG = info.OriginalFileETAG;
                        }
                        else
                        {
                            readRangeSet = new RangeSet();
                        }
                    }
                    else
                    {
                        readRangeSet = info.TransferredMap.Trim(range);
                        cachedETAG = info.OriginalFileETAG;
                    }
                }
                else
                {
                    readRangeSet = new RangeSet();
                }

                if (readRangeSet.Count > 0)
                {
                    String fileFullpath = Path.Combine(m_CacheDir, FileName);
                    // FileShare.ReadWrite keeps the open from failing while other handles on the
                    // same file are open for writing.
                    using (FileStream fs = File.Open(fileFullpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        foreach (Range readR in readRangeSet)
                        {
                            Logger.WriteInformation("[Asset] read: " + m_AssetId + ":" + FileName + ":" + readR.ToString() + "/" + range.ToString());
                            fs.Seek(readR.start, SeekOrigin.Begin);
                            fs.Read(ms.GetBuffer(), (int)(readR.start - range.start), (int)readR.count);
                        }
                    }
                }
            }

            etag = cachedETAG;
            return readRangeSet;
        }

        /// <summary>
        /// Any failure in the read, such as a missing file or a buffer too short, is treated as a
        /// broken cache. The whole directory and its bookkeeping are deleted, the directory is
        /// recreated, and an empty result with an empty ETAG is returned.
        /// </summary>
        public RangeSet ReadFromCache(String FileName, Range range, String cache_token, out String etag, MemoryStream ms)
        {
            try
            {
                return SubReadFromCache(FileName, range, cache_token, out etag, ms);
            }
            catch (Exception)
            {
                if (m_CacheDir.Length > 0)
                {
                    // By the time the catch runs, the read-lock wrapper in SubReadFromCache has
                    // been disposed, so the write lock here is not an upgrade from a held read
                    // lock.
                    using (WriterLockAutoExitWrapper wrapper = new WriterLockAutoExitWrapper(m_rwlock))
                    {
                        SubDeleteCacheDir();
                        if (!Directory.Exists(m_CacheDir)) Directory.CreateDirectory(m_CacheDir);
                    }
                }
            }

            etag = "";
            return new RangeSet();
        }

        /// <summary>
        /// Returns false when ms is empty, caching is off, or shared free space is too small.
        /// Otherwise it writes all of ms at range.start and records range as transferred.
        /// </summary>
        public bool WriteToCache(String FileName, Range range, String cache_token, String etag, MemoryStream ms)
        {
            if (ms.Length <= 0) return false;
            if (m_CacheDir.Length <= 0) return false;

            CacheFileInfo info;
            using (WriterLockAutoExitWrapper wrapper = new WriterLockAutoExitWrapper(m_rwlock))
            {
                if (!m_CacheInfo.TryGetValue(FileName, out info))
                {
                    Logger.WriteInformation("[Asset] new file: " + m_AssetId + ":" + FileName);
                    info = new CacheFileInfo();
                    m_CacheInfo.Add(FileName, info);
                }

                // A new token resets the whole entry and records this write's ETAG. Under the same
                // token, a changed ETAG drops only the ranges, so bytes from different file versions
                // are never combined.
                if (info.CacheToken != cache_token)
                {
                    info.InitializeInfo();
                    info.CacheToken = cache_token;
                    info.OriginalFileETAG = etag;
                }
                else
                {
                    if (info.OriginalFileETAG != etag)
                    {
                        info.TransferredMap.Clear();
                        info.OriginalFileETAG = etag;
                    }
                }
                
                // check free space
                long transferedSize = info.TransferredMap.Count > 0 ? info.TransferredMap.WholeRange.end : 0;
                // Only bytes past the current end count against free space. With data up to 500, a
                // range ending at 800 needs 300, and a range ending at or before 500 needs 0.
                long cacheSize = Math.Max(range.end - transferedSize, 0);
                if (cacheSize > m_Stats.AvailableCacheSize())
                {
                    Logger.WriteInformation("[Asset] out of cache: " + m_AssetId + ":" + FileName + ":" + range.ToString());
                    return false;
                }

                Logger.WriteInformation("[Asset] write: " + m_AssetId + ":" + FileName + ":" + range.ToString());
                String fileFullpath = Path.Combine(m_CacheDir, FileName);

                using (FileStream fs = File.Open(fileFullpath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // overlaid is true when the file is longer than both the recorded end and this
                    // range's end, so it holds bytes the bookkeeping does not know. The file is
                    // then cut back to range.end: a length of 1000, a recorded end of 400 and a
                    // range ending at 600 give 600.
                    bool overlaid = transferedSize < fs.Length && range.end < fs.Length;
                    long lengthBefore = fs.Length;

                    fs.Seek(range.start, SeekOrigin.Begin);
                    // ms is locked for the copy, so code that locks the same stream cannot change
                    // it mid-write. WriteTo copies all of ms, so its length should equal the
                    // range's count.
                    lock (ms)
                    {
                        ms.Seek(0, SeekOrigin.Begin);
                        ms.WriteTo(fs);
                        if (overlaid) fs.SetLength(range.end);
                    }

                    // The counts change by the file's growth or shrinkage, not by ms.Length, so
                    // overwriting cached bytes adds nothing. For example, a file going from 400 to
                    // 600 adds 200.
                    long diff = fs.Length - lengthBefore;
                    Interlocked.Add(ref m_CachedSize, diff);
                    m_Stats.AddTotalCachedSize(diff);
                }

                info.TransferredMap.Insert(range);
                
                // The bookkeeping is saved at once only when the ranges form a single span from 0
                // to the original size, meaning the file is complete. Partial progress is saved by
                // FlushCacheInfo or Dispose.
                if (info.OriginalFileSize != -1 && info.TransferredMap.Count() == 1 &&
                    info.TransferredMap.WholeRange.start == 0 && info.TransferredMap.WholeRange.end == info.OriginalFileSize)
                {
                    Serialize();
                }
            }
            return true;
        }

        /// <summary>
        /// Callers must hold the write lock. Deletes the directory with its files and XML, then
        /// zeroes this asset's share of the counts.
        /// </summary>
        void SubDeleteCacheDir()
        {
            if (m_CacheDir.Length > 0)
            {
                if (Directory.Exists(m_CacheDir)) Directory.Delete(m_CacheDir, true);
                m_CacheInfo.Clear();
                m_Stats.AddTotalCachedSize(-m_CachedSize);
                m_CachedSize = 0;
            }
        }

        public void DeleteCacheDir()
        {
            using (WriterLockAutoExitWrapper wrapper = new WriterLockAutoExitWrapper(m_rwlock))
            {
                SubDeleteCacheDir();
            }
        }

        /// <summary>
        /// Serializing only reads m_CacheInfo, so a read lock is enough to keep writers out.
        /// </summary>
        public void FlushCacheInfo()
        {
            using (ReaderLockAutoExitWrapper wrapper = new ReaderLockAutoExitWrapper(m_rwlock))
            {
                Serialize();
            }
        }

        /// <summary>
        /// XmlSerializer cannot handle a Dictionary, so the cache info is stored as a list of
        /// key/value pairs. CacheInfo converts between the two forms and is skipped by the
        /// serializer.
        /// </summary>
        [Serializable]
        public class AssetSerializeData
        {
            public DateTime LastUsedTime { get; set; }
            public List<KeyAndValue<String, CacheFileInfo>> CacheInfoList = new List<KeyAndValue<String, CacheFileInfo>>();

            [System.Xml.Serialization.XmlIgnore]
            public Dictionary<String, CacheFileInfo> CacheInfo 
            {
                get
                {
                    // Each get builds a new dictionary, and a duplicate key in the list makes Add
                    // throw.
                    return ListToDictionary<String, CacheFileInfo>(CacheInfoList);                    
                }
                set
                {
                    CacheInfoList = DictionaryToList<String, CacheFileInfo>(value);
                }
            }

            public static List<KeyAndValue<TKey, TValue>> DictionaryToList<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
            {
                List<KeyAndValue<TKey, TValue>> list = new List<KeyAndValue<TKey, TValue>>();
                foreach (KeyValuePair<TKey, TValue> pair in dictionary)
                {
                    list.Add(new KeyAndValue<TKey, TValue>(pair));
                }
                return list;
            }

            public static Dictionary<TKey, TValue> ListToDictionary<TKey, TValue>(List<KeyAndValue<TKey, TValue>> list)
            {
                Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();
                foreach (KeyAndValue<TKey, TValue> pair in list)
                {
                    dictionary.Add(pair.Key, pair.Value);
                }
                return dictionary;
            }

            /// <summary>
            /// A struct with public fields is used because KeyValuePair's properties are read-only,
            /// and XmlSerializer writes only public read-write members.
            /// </summary>
            [Serializable]
            public struct KeyAndValue<TKey, TValue>
            {
                public TKey Key;
                public TValue Value;

                public KeyAndValue(KeyValuePair<TKey, TValue> pair)
                {
                    Key = pair.Key;
                    Value = pair.Value;
                }
            }
        }

        public AssetSerializeData ConvertToSerializeData()
        {
            AssetSerializeData asd = new AssetSerializeData();
            asd.CacheInfo = m_CacheInfo;
            asd.LastUsedTime = m_LastUsedTime;
            return asd;
        }

        /// <summary>
        /// Replaces the dictionary outright and leaves the size counts alone; the constructor
        /// rebuilds those from disk afterwards.
        /// </summary>
        public void ConvertFromSerializeData(AssetSerializeData asd)
        {
            m_CacheInfo = asd.CacheInfo;
            m_LastUsedTime = asd.LastUsedTime;
        }

        /// <summary>
        /// Overwrites cache_info.xml in full, and first recreates the directory in case it was
        /// deleted.
        /// </summary>
        public void Serialize()
        {
            String infopath = Path.Combine(m_CacheDir, "cache_info.xml");
            if (!Directory.Exists(m_CacheDir)) Directory.CreateDirectory(m_CacheDir);
            AssetSerializeData asd = ConvertToSerializeData();
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AssetSerializeData));
            using (FileStream lFileStream = File.Create(infopath))
            {
                serializer.Serialize(lFileStream, asd);
            }
        }

        /// <summary>
        /// The reader neither processes a DTD nor resolves external references. Because the state
        /// is assigned only at the last step, any read or parse failure leaves the current
        /// dictionary and last-used time unchanged.
        /// </summary>
        public void Deserialize()
        {
            String infopath = Path.Combine(m_CacheDir, "cache_info.xml");
            if (File.Exists(infopath))
            {
                try
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AssetSerializeData));
                    AssetSerializeData asd;
                    using (FileStream lFileStream = File.OpenRead(infopath))
                    {
                        System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
                        settings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                        settings.XmlResolver = null;
                        using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(lFileStream, settings))
                        {
                            asd = (AssetSerializeData)serializer.Deserialize(reader);
                        }
                    }
                    ConvertFromSerializeData(asd);
                }
                catch 
                { 
                }
            }
        }

    }
}
