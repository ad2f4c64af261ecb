/*
 * Caches byte ranges of remote files per asset and serves reads that combine cached data with
 * ranges fetched from the origin server. Assets are kept in a dictionary keyed by id and in a
 * doubly linked recency list; lookups move an asset to the back, and eviction starts at the front.
 * Read locks the asset, fills a buffer from the cache, and schedules transfer jobs for the gaps,
 * plus revalidation jobs for cached ranges when no token is given. It then waits for the jobs and
 * copies their data in. Before fetching, unlocked assets are evicted from the front until the
 * shared statistics fit the size limit, and the dictionary and list are guarded by locking the
 * dictionary.
 */
using System;
using System.Threading;
using System.Net.Security;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace DownloadAgent
{
    /// <summary>
    /// Shared counters for the cache: a size limit, 1 GiB by default, and a running total of cached
    /// bytes; one instance is passed to every asset the manager creates.
    /// </summary>
    public class CacheStatistics
    {
        private long m_LimitCacheSize = 1024 * 1024 * 1024;
        private long m_TotalCachedSize = 0;
        public long LimitCacheSize
        {
            get
            {
                return m_LimitCacheSize;
            }
            set
            {
                m_LimitCacheSize = value;
            }
        }
        public long TotalCachedSize
        {
            get
            {
                return m_TotalCachedSize;
            }
        }
        /// <summary>
        /// Adds a signed delta atomically and returns the new total, so concurrent callers never
        /// lose updates; a zero delta only reads the total and is not logged.
        /// </summary>
        public long AddTotalCachedSize(long value)
        {
            long v = Interlocked.Add(ref this.m_TotalCachedSize, value);
            if (value != 0)
            {
                Logger.WriteInformation("[CacheStatistics] TotalCachedSize=" + v.ToString("#,0"));
            }
            return v;
        }
        /// <summary>
        /// Free space under the limit, clamped at zero when the total has passed the limit, e.g.
        /// limit 100 and total 130 give 0 rather than -30.
        /// </summary>
        public long AvailableCacheSize()
        {
            return Math.Max(LimitCacheSize - TotalCachedSize, 0);
        }
    }

    /// <summary>
    /// Serializable per-file record of which parts of an original file are cached and which version
    /// of the file they came from.
    /// </summary>
    [Serializable]
    public class CacheFileInfo
    {
        public RangeSet TransferredMap;
        public long OriginalFileSize;
        public DateTime OriginalFileUpdateTime;
        public string CacheToken;
        public string OriginalFileETAG;

        public CacheFileInfo()
        {
            this.InitializeInfo();
        }

        /// <summary>
        /// Resets every field: an empty transferred map, size -1, the minimum time, and an empty
        /// token and ETag. The constructor calls it, so new and reset records match.
        /// </summary>
        public void InitializeInfo()
        {
            this.TransferredMap = new RangeSet();
            this.OriginalFileSize = -1;
            this.OriginalFileUpdateTime = DateTime.MinValue;
            this.CacheToken = "";
            this.OriginalFileETAG = "";
        }
    }

    public class CacheManager : ICacheManager, IDisposable
    {
        private CacheStatistics m_Stats;
        /// <summary>
        /// Maps each asset id to its single node; the same node is linked into m_LRU, so both must
        /// be changed together while holding the lock on this dictionary.
        /// </summary>
        private Dictionary<string, AssetNode> m_Assets;
		/// <summary>
		/// Recency order: GabageCollect evicts from the front, and FindAsset moves each asset it
		/// returns to the back.
		/// </summary>
		private AssetList m_LRU;
        private ITransferScheduler m_Scheduler;
        /// <summary>
        /// Upper bound on the byte count one Read may return; larger requests throw.
        /// </summary>
        private int m_MaxReadBytes;

        /// <summary>
        /// Node of the intrusive doubly linked recency list, wrapping one asset.
        /// </summary>
        internal class AssetNode
        {
            private AssetNode m_prev = null;
            private AssetNode m_next = null;
            private IAsset m_Asset = null;

            public AssetNode Prev { get { return m_prev; } }
            public AssetNode Next { get { return m_next; } }
            public IAsset Asset { get { return m_Asset; } }

            public AssetNode(IAsset asset)
            {
                m_Asset = asset;
            }

            /// <summary>
            /// Links this node just before pos. When pos is null it appends after pos_prev instead,
            /// which must then be the current tail. With a non-null pos, pos_prev is ignored and
            /// the neighbour is taken from pos.Prev.
            /// </summary>
            public void Hook(AssetNode pos, AssetNode pos_prev)
            {
                if (pos == null)
                {
                    m_prev = pos_prev;
                }
                else
                {
                    m_prev = pos.Prev;
                    pos.m_prev = this;
                }
                m_next = pos;
                if (m_prev != null)
                {
                    m_prev.m_next = this;
                }
            }

            /// <summary>
            /// Splices the node out by joining its neighbours, then clears its own links so it can
            /// be hooked in again.
            /// </summary>
            public void Unhook()
            {
                if (m_prev != null)
                {
                    m_prev.m_next = m_next;
                }
                if (m_next != null)
                {
                    m_next.m_prev = m_prev;
                }
                m_prev = null;
                m_next = null;
            }
        }

        /// <summary>
        /// Owns head, tail and count; the links themselves live in the nodes.
        /// </summary>
        internal class AssetList
        {
            private AssetNode m_Head = null;
            private AssetNode m_Tail = null;
            private int m_Count;

            public int Count {get { return m_Count; }}
            public AssetNode Front { get { return m_Head; } }

            public AssetList()
            {
                m_Count = 0;
            }

            /// <summary>
            /// Inserts node before pos, or at the tail when pos is null. The head moves to node
            /// when the list was empty or when node goes before the current head.
            /// </summary>
            public void Insert(AssetNode pos, AssetNode node)
            {
                if (m_Head == null)
                {
                    m_Head = node;
                }
                else if (m_Head == pos)
                {
                    m_Head = node;
                }
                if (pos == null)
                {
                    node.Hook(null, m_Tail);
                    m_Tail = node;
                }
                else
                {
                    node.Hook(pos, pos.Prev);
                }
                m_Count++;
            }

            public void PushBack(AssetNode node)
            {
                if (m_Head == null)
                {
                    m_Head = node;
                }
                node.Hook(null, m_Tail);
                m_Tail = node;
                m_Count++;
            }

            /// <summary>
            /// Returns the head and advances the head pointer, or returns null on an empty list.
            /// </summary>
            public AssetNode PopFront()
            {
                AssetNode ret;
                if (m_Head == null)
                {
                    ret = null;
                }
                else
                {
                    ret = m_Head;
                    m_Head = m_Head.Next;
                    m_Count--;
                }
                return ret;
            }

            /// <summary>
            /// Unlinks node and returns its successor so a caller walking the list can continue.
            /// Head and tail are updated before Unhook, because they are read from the links that
            /// Unhook clears.
            /// </summary>
            public AssetNode Erase(AssetNode node)
            {
                AssetNode ret = node.Next;
                if (node == m_Head)
                {
                    m_Head = node.Next;
                }
                if (node == m_Tail)
                {
                    m_Tail = node.Prev;
                }
                node.Unhook();
                m_Count--;
                return ret;
            }

			/// <summary>
			/// Compiled only in DEBUG builds; counts nodes walking forward from the head and
			/// backward from the tail.
			/// </summary>
			[System.Diagnostics.Conditional("DEBUG")]
			void Verify()
			{
				int Count1 = 0;
				AssetNode Pos = m_Head;
				while (Pos != null)
				{
					Pos = Pos.Next;
					Count1++;
				}
				int Count2 = 0;
				AssetNode Pos0 = m_Tail;
				while (Pos0 != null)
				{
					Pos0 = Pos0.Prev;
					Count2++;
				}
			}
        }

        public long LimitCacheSize
        {
            set
            {
                this.m_Stats.LimitCacheSize = value;
            }
        }

        /// <summary>
        /// MaxTransferConcurrent goes to the transfer scheduler; MaxReadBytes caps each Read.
        /// </summary>
        public CacheManager(int MaxTransferConcurrent, int MaxReadBytes)
        {
            this.m_MaxReadBytes = MaxReadBytes;
            this.m_Stats = new CacheStatistics();
            this.m_Assets = new Dictionary<string, AssetNode>();
            this.m_LRU = new AssetList();
            this.m_Scheduler = new TransferScheduler(MaxTransferConcurrent);
        }

        /// <summary>
        /// Evicts unlocked assets from the list front while the cached total plus MerginSize
        /// exceeds the limit, skipping locked ones; every caller holds the dictionary lock. The
        /// total is re-read after each deletion, so the loop stops once it fits, or runs off the
        /// end if only locked assets remain.
        /// </summary>
        protected void GabageCollect(long MerginSize)
        {
            if (m_Stats.TotalCachedSize + MerginSize > m_Stats.LimitCacheSize)
            {
                AssetNode pos = m_LRU.Front;
                while (pos != null)
                {
                    if (!pos.Asset.IsLocked)
                    {
                        Logger.WriteInformation("[CacheManager] delete LRU asset: " + pos.Asset.AssetId + ": " + pos.Asset.CachedSize.ToString("#,0"));
                        // The asset leaves both the dictionary and the list, so a later lookup of
                        // the same id creates a fresh asset.
                        pos.Asset.DeleteCacheDir();
                        m_Assets.Remove(pos.Asset.AssetId);
                        // Erase returns the successor, which stands in for pos.Next because the
                        // erased node's links are cleared.
                        pos = m_LRU.Erase(pos);
                        if (m_Stats.TotalCachedSize + MerginSize <= m_Stats.LimitCacheSize)
                        {
                            break;
                        }
                    }
                    else
                    {
                        pos = pos.Next;
                    }
                }
            }
        }

		/// <summary>
		/// Returns the node for AssetId and moves it to the back of the list, creating and
		/// registering a new asset when the id is unknown. Callers must hold the dictionary lock,
		/// and CacheDir is only used for a new asset.
		/// </summary>
		private AssetNode FindAsset(string AssetId, string CacheDir)
		{
			AssetNode Asset;
			if (this.m_Assets.TryGetValue(AssetId, out Asset))
			{
				m_LRU.Erase(Asset);
			}
			else
			{
				Logger.WriteInformation("[CacheManager] new asset (" + this.m_Assets.Count.ToString() + "): " + AssetId + ":" + CacheDir);
                Asset = new AssetNode(new Asset(this.m_Stats, AssetId, CacheDir));
                this.m_Assets.Add(AssetId, Asset);
            }
            m_LRU.PushBack(Asset);
			return Asset;
		}

		/// <summary>
		/// Takes the original file size from the asset's record unless NoCache is set, and asks the
		/// server when that gives a negative value. Only a non-negative server answer is stored
		/// back, and a negative result is passed on to the caller. The node lock serializes size
		/// lookups for the same asset.
		/// </summary>
		private long GetFileSize(AssetNode assetNode, string FileName, string HttpUrl, string CacheToken, bool NoCache)
		{
			long FileSize = -1;
			lock (assetNode)
			{
				if (!NoCache)
				{
					FileSize = assetNode.Asset.GetOriginalFileSize(FileName, CacheToken);
				}
				if (FileSize < 0)
				{
                    FileSize = TransferJob.GetAssetSize(HttpUrl);
					if (FileSize >= 0)
					{
						assetNode.Asset.SetOriginalFileSize(FileName, FileSize, CacheToken);
					} 
					Logger.WriteInformation("[CacheManager] FileSize: " + assetNode.Asset.AssetId + ":" + FileName + ": " + FileSize.ToString("#,0"));
				}
			}
			return FileSize;
		}

        /// <summary>
        /// After FindAsset appends the asset, it is taken out and reinserted before the first node
        /// with a later LastUsedTime, keeping a time-ordered list in order. Then it evicts with no
        /// margin. Any exception is swallowed.
        /// </summary>
        public void AddAsset(string AssetId, string CacheDir)
        {
            try
            {
                lock (this.m_Assets)
                {
                    AssetNode asset = this.FindAsset(AssetId, CacheDir);
                    m_LRU.Erase(asset);
					AssetNode pos = m_LRU.Front;
					while (pos != null)
					{
						if (pos.Asset.LastUsedTime > asset.Asset.LastUsedTime)
						{
							break;
						}
						pos = pos.Next;
					}
					m_LRU.Insert(pos, asset);
					this.GabageCollect(0);
				}
            }
            catch
            {
            }

        }

        /// <summary>
        /// Returns how many bytes a read from OffsetIn to OffsetOut would cover, clipped to the
        /// file size; a negative OffsetOut means up to the end of the file.
        /// </summary>
        public long Head(string AssetId, string CacheDir, string FileName, string HttpUrl, long OffsetIn, long OffsetOut, string CacheToken, bool NoCache)
        {
            Logger.WriteInformation("[CacheManager] Head: " + AssetId + ":" + FileName + ":\"" + HttpUrl + "\":" + OffsetIn + ":" + OffsetOut);
            if (AssetId.Length == 0 || FileName.Length == 0 || HttpUrl.Length == 0)
            {
                throw new ArgumentException();
            }

            AssetNode asset;
            lock (this.m_Assets)
            {
                asset = this.FindAsset(AssetId, CacheDir);
            }

            Range OriginalRange = new Range(0, GetFileSize(asset, FileName, HttpUrl, CacheToken, NoCache));
            // A negative size means neither the cache nor the server reported one.
            if (OriginalRange.end < 0)
            {
                throw new FileNotFoundException();
            }
            Range ConstraintRange = new Range(OffsetIn, OffsetOut);
            if (ConstraintRange.end < 0)
            {
                ConstraintRange.end = OriginalRange.end;
            }
            ConstraintRange = ConstraintRange.GetOverlapped(OriginalRange);
            return ConstraintRange.count;
        }

		public MemoryStream Read(string AssetId, string CacheDir, string FileName, string HttpUrl, long OffsetIn, long OffsetOut, string CacheToken, bool NoCache)
        {
            Logger.WriteInformation("[CacheManager] Read: " + AssetId + ":" + FileName + ":\"" + HttpUrl + "\":" + OffsetIn + ":" + OffsetOut);
			if (AssetId.Length == 0 || FileName.Length == 0 || HttpUrl.Length == 0)
			{
				throw new ArgumentException();
			}

            // Sized to the clamped request below, then trimmed at the end to the data actually
            // assembled.
            MemoryStream mem = new MemoryStream();

            // find or add the asset, and lock it before eviction can see it
            AssetNode asset;
            AssetLocker locker;
            lock (this.m_Assets)
            {
                asset = this.FindAsset(AssetId, CacheDir);
                asset.Asset.UpdateLastUsedTime();
                locker = new AssetLocker(asset.Asset);
            }

            IAsset assetRef = asset.Asset;
            // Disposing the locker unlocks the asset on every exit, including the exceptions
            // thrown below, so eviction can reclaim it afterwards.
            using (locker)
            {

                Range OriginalRange = new Range(0, this.GetFileSize(asset, FileName, HttpUrl, CacheToken, NoCache));
                Range ConstraintRange = new Range(OffsetIn, OffsetOut);
                // CoverRange rounds the request out to 4096-byte boundaries. For example, OffsetIn
                // 5000 and OffsetOut 9000 give 4096 and 12288, with the end then capped at a known
                // file size.
                Range CoverRange = new Range(OffsetIn / 4096 * 4096, -1);
                if (OffsetOut >= 0)
                {
                    if (OriginalRange.end > 0)
                    {
                        ConstraintRange.end = Math.Min(OffsetOut, OriginalRange.end);
						CoverRange.end = Math.Min((OffsetOut + 4095) / 4096 * 4096, OriginalRange.end);
					}
					else
					{
						// When the size is not positive, OffsetOut is used unclamped, and the
						// final length comes from what the jobs deliver.
						ConstraintRange.end = OffsetOut;
						CoverRange.end = (OffsetOut + 4095) / 4096 * 4096;
					}
				}
				else
				{
                    ConstraintRange.end = OriginalRange.end;
                    CoverRange.end = OriginalRange.end;
                }
                // Empty or inverted ranges, such as an OffsetIn at or past the end of the file,
                // end the read.
                if (ConstraintRange.count <= 0)
                {
                    throw new EndOfStreamException();
                }
                if (ConstraintRange.count > m_MaxReadBytes)
                {
                    throw new ArgumentOutOfRangeException();
                }
                mem.SetLength(ConstraintRange.count);

                // first lookup the range in the cache
                string UsedETAG = "";
                RangeSet Applicable;
                if (NoCache)
                {
                    Applicable = new RangeSet();
                }
                else
                {
                    // Copies the cached parts into mem and returns the ranges it filled, along
                    // with the ETag of the cached data.
                    Applicable = assetRef.ReadFromCache(FileName, ConstraintRange, CacheToken, out UsedETAG, mem);
                }
                // The gaps inside ConstraintRange that the cache could not supply.
                RangeSet Requesting = Applicable.Invert(ConstraintRange);

                // schedule a job to copy data from the original server
                List <ITransferJob> JobList = new List<ITransferJob>();
                if (Requesting.Count > 0)
                {
                    if (!string.IsNullOrEmpty(CacheToken))
                    {
                        Range ExtendedRange = Requesting.WholeRange;
                        // append the head and tail if needed
                        // because they are not contiguous here...
                        if (Requesting.Front.start <= ConstraintRange.start)
                        {
                            ExtendedRange.start = CoverRange.start;
                        }
                        if (Requesting.Back.end >= ConstraintRange.end)
                        {
                            ExtendedRange.end = CoverRange.end;
                        }
                        // Only the outer gaps grow to the 4096-aligned cover, so fetched data also
                        // fills the surrounding blocks when a token is given.
                        Requesting = Requesting.Extend(ExtendedRange);
                    }
                    lock (this.m_Assets)
                    {
                        // Makes room for the bytes about to be fetched; the current asset is
                        // locked, so it is skipped here.
                        GabageCollect(Requesting.Sum(range => range.count));
                    }

                    foreach (Range range in Requesting)
                    {
                        List<ITransferJob> newjobs = m_Scheduler.Schedule(assetRef, FileName, CacheToken, "", HttpUrl, range);
                        JobList.AddRange(newjobs);
                    }
                }

                // if we found data in cache and the user did not specify any version.
                if (string.IsNullOrEmpty(CacheToken) && Applicable.Count > 0 && UsedETAG != "")
                {
                    // confirm if the cached data is up to date or not.
                    foreach (Range range in Applicable)
                    {
                        // Passing the cached ETag tells each job which version the cached range
                        // holds.
                        List<ITransferJob> newjobs = m_Scheduler.Schedule(assetRef, FileName, CacheToken, UsedETAG, HttpUrl, range);
                        JobList.AddRange(newjobs);
                    }
                }

                foreach (ITransferJob job in JobList)
                {
                    // Jobs are awaited in order. A job's actual range may differ from the one
                    // requested, so only its overlap with ConstraintRange is copied, with
                    // ConstraintRange given to place it within the buffer.
                    job.WaitForCompleted(-1);

					Range JobRange = job.ActualRange;
                    Range NeededRange = ConstraintRange.GetOverlapped(JobRange);
                    job.Copy(NeededRange, mem.GetBuffer(), ConstraintRange);
                    // Recording each copied range lets the check below see whether the pieces join
                    // into one.
                    Applicable.Insert(NeededRange);
                }

                // check if we got requested data ...
                if (Applicable.Count != 1)
                {
                    // Anything other than exactly one range means a gap remains or nothing was
                    // read.
                    throw new System.Exception();
                }
                // adjust memory size
                Range RangeData = Applicable.WholeRange;
                // Trims the buffer to the assembled span, which can be shorter than requested when
                // the jobs delivered less data.
                mem.SetLength(RangeData.count);
            }
            return mem;
        }

        /// <summary>
        /// Evicts with a margin equal to the limit, so any non-zero total triggers eviction. Every
        /// unlocked asset is then removed until the total reaches zero, while locked assets stay.
        /// Always returns true.
        /// </summary>
        public bool ClearAllCache()
        {
            Logger.WriteInformation("[CacheManager] ClearAllCache: ");
            lock (this.m_Assets)
            {
                this.GabageCollect(this.m_Stats.LimitCacheSize);
            }
            return true;
        }

        /// <summary>
        /// Asks every known asset to persist its cache record, holding the dictionary lock so the
        /// set of assets cannot change meanwhile.
        /// </summary>
        public void Flush()
        {
            lock (this.m_Assets)
            {
                foreach (KeyValuePair<string, AssetNode> pair in this.m_Assets)
                {
                    pair.Value.Asset.FlushCacheInfo();
                }
            }
        }

        /// <summary>
        /// Disposes the scheduler before the assets that its jobs were scheduled against, then
        /// clears the dictionary.
        /// </summary>
        public void Dispose()
        {

            Logger.WriteInformation("[CacheManager] Dispose: Assets=" + this.m_Assets.Count);

            this.m_Scheduler.Dispose();
            foreach (KeyValuePair<string, AssetNode> pair in this.m_Assets)
            {
                pair.Value.Asset.Dispose();
            }
            this.m_Assets.Clear();
        }

		/// <summary>
		/// Keeps an asset locked for the lifetime of a using block; GabageCollect skips locked
		/// assets.
		/// </summary>
		private class AssetLocker : IDisposable
		{
			private IAsset m_Asset;
			public AssetLocker(IAsset asset)
			{
				m_Asset = asset;
				m_Asset.Lock();
			}

			public void Dispose()
			{
				m_Asset.Unlock();
			}
		}
    }
}
