/*
 * A pool of worker threads that download byte ranges of files without requesting the same range
 * twice. Schedule runs under a lock on `m_Assets`. It gathers jobs already registered for the same
 * asset and file-plus-ETag key whose ranges overlap the request. It then creates jobs only for the
 * uncovered gaps, locking the asset, enqueuing each job and releasing the semaphore once per job.
 * Workers wait on the semaphore, dequeue a job, run Transfer, unlock the asset and remove the job
 * from the index, pruning empty file and asset nodes. A worker that wakes to an empty queue quits,
 * which Dispose uses to stop the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DownloadAgent
{
    public class TransferScheduler : ITransferScheduler, IDisposable
    {
        internal class FileNode
        {
            private List<ITransferJob> m_Jobs;
            public FileNode()
            {
                m_Jobs = new List<ITransferJob>();
            }
            public void AddJob(ITransferJob job)
            {
                m_Jobs.Add(job);
            }
            public bool RemoveJob(ITransferJob job)
            {
                m_Jobs.Remove(job);
                return m_Jobs.Count == 0;
            }
            /// <summary>
            /// Every job whose range overlaps `rReq` is appended to `scheduledJobs`. The return
            /// value is the part of `rReq` they do not cover. Example: request 0~100 with jobs 0~40
            /// and 60~120 appends both jobs and returns {40~60}. A job at 100~150 would not count,
            /// because it only touches the request.
            /// </summary>
            public RangeSet GetScheduledJobs(Range rReq, List<ITransferJob> scheduledJobs)
            {
                RangeSet scheduledRS = new RangeSet();

                foreach (ITransferJob job in m_Jobs)
                {
                    Range r = job.TransferRange;
                    if (rReq.CompareTo(r) == 0)
                    {
                        scheduledJobs.Add(job);
                        scheduledRS.Insert(r);
                    }
                }

                RangeSet rsUnscheduled = scheduledRS.Invert(rReq);
                return rsUnscheduled;
            }
        }
        /// <summary>
        /// Maps each file key to its FileNode. RemoveFileNode reports true once no files remain, so
        /// the caller can drop the asset.
        /// </summary>
        internal class AssetNode
        {
            private Dictionary<string, FileNode> m_Files;
            public AssetNode()
            {
                m_Files = new Dictionary<string, FileNode>();
            }
            /// <summary>
            /// Returns null when the key is absent, where GetFileNode would create a node instead.
            /// </summary>
            public FileNode FindFileNode(string FileName)
            {
                FileNode fileNode;
                m_Files.TryGetValue(FileName, out fileNode);
                return fileNode;
            }
            public FileNode GetFileNode(string FileName)
            {
                FileNode fileNode;
                if (!m_Files.TryGetValue(FileName, out fileNode))
                {
                    fileNode = new FileNode();
                    m_Files.Add(FileName, fileNode);
                }
                return fileNode;
            }
            public bool RemoveFileNode(string FileName)
            {
                m_Files.Remove(FileName);
                return m_Files.Count == 0;
            }
        }
        private Dictionary<IAsset, AssetNode> m_Assets;
        private Queue<ITransferJob> m_qJob;
        private List<Thread> m_Threads;
        /// <summary>
        /// The semaphore count equals the number of queued jobs, plus the extra releases Dispose
        /// makes to stop the workers.
        /// </summary>
        private Semaphore m_Semaphore;
        public TransferScheduler(int MaxTransferConcurrent)
        {
            m_Assets = new Dictionary<IAsset, AssetNode>();
            m_qJob = new Queue<ITransferJob>();
            m_Semaphore = new Semaphore(0, int.MaxValue);
            m_Threads = new List<Thread>();
            // Threads start at once and are foreground threads, so they keep the process alive
            // until Dispose stops them. With zero threads, jobs are queued but never run.
            for (int i = 0; i < MaxTransferConcurrent; i++)
            {
                Thread thread = new Thread(WorkerThread);
                thread.Start();
                m_Threads.Add(thread);
            }
        }
        protected string MakeJobString(ITransferJob job)
        {
            return job.Asset.AssetId + ":" + job.FileName + ":" + job.TransferRange.ToString();
        }
        protected void WorkerThread()
        {
            while (true)
            {
                // WaitOne without a timeout returns only after a signal, so the check is always
                // true.
                if (m_Semaphore.WaitOne())
                {
                    ITransferJob job = null;
                    lock (m_qJob)
                    {
                        if (m_qJob.Count > 0)
                        {
                            job = m_qJob.Dequeue();
                            Logger.WriteInformation("[TransferScheduler] Dequeue: " + MakeJobString(job));
                        }
                    }
                    // Each enqueued job comes with its own signal, so a signal with an empty queue
                    // means a stop request from Dispose or a job already taken by CancelAll.
                    if (job == null)
                    {
                        Logger.WriteInformation("[TransferScheduler] WorkerThread: quit.");
                        break;
                    }
                    try
                    {
                        // A failed transfer is only logged. The asset is still unlocked and the
                        // job removed, so a later Schedule for that range creates a new job.
                        job.Transfer();
                    }
                    catch
                    {
                        Logger.WriteInformation("[TransferScheduler] WorkerThread: catch exception.");
                    }
                    job.Asset.Unlock();
                    RemoveJob(job);
                }
            }
        }
        protected void RemoveJob(ITransferJob job)
        {
            lock (m_Assets)
            {
                AssetNode assetNode;
                m_Assets.TryGetValue(job.Asset, out assetNode);
                if (assetNode != null)
                {
                    // Must build the same key as Schedule, the file name followed by the ETag, or
                    // the node is not found.
                    string FileName = job.FileName + job.ETag;
                    FileNode fileNode = assetNode.FindFileNode(FileName);
                    if (fileNode != null)
                    {
                        Logger.WriteInformation("[TransferScheduler] RemoveJob: " + MakeJobString(job));
                        if (fileNode.RemoveJob(job))
                        {
                            Logger.WriteInformation("[TransferScheduler] Remove FileNode: " + job.Asset.AssetId + ":" + job.FileName);
                            if (assetNode.RemoveFileNode(FileName))
                            {
                                Logger.WriteInformation("[TransferScheduler] Remove AssetNode: " + job.Asset.AssetId);
                                m_Assets.Remove(job.Asset);

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns both existing overlapping jobs and the newly created ones. The m_qJob lock is
        /// taken inside the m_Assets lock, matching RemoveJob's order. Each asset Lock here is
        /// matched by one Unlock in a worker or in CancelAll.
        /// </summary>
        public List<ITransferJob> Schedule(IAsset asset, string FileName, string cache_token, string etag, string HttpUrl, Range rReq)
        {
            Logger.WriteInformation("[TransferScheduler] Schedule: " + asset.AssetId + ":" + FileName + ":\"" + HttpUrl + "\":" + rReq.ToString());
            List<ITransferJob> allScheduledJobs = new List<ITransferJob>();
            lock (m_Assets)
            {
                AssetNode assetNode;
                if (!m_Assets.TryGetValue(asset, out assetNode))
                {
                    assetNode = new AssetNode();
                    m_Assets.Add(asset, assetNode);
                }
                var FileName_ETag = FileName + etag;
                FileNode fileNode = assetNode.GetFileNode(FileName_ETag);
                RangeSet rsUnscheduled = fileNode.GetScheduledJobs(rReq, allScheduledJobs);
                foreach (Range rJob in rsUnscheduled)
                {
                    ITransferJob job = new TransferJob(asset, FileName, HttpUrl, rJob);
                    job.CacheToken = cache_token;
                    job.ETag = etag;
                    Logger.WriteInformation("[TransferScheduler] AddJob: " + MakeJobString(job));
                    fileNode.AddJob(job);
                    allScheduledJobs.Add(job);
                    lock (m_qJob)
                    {
                        Logger.WriteInformation("[TransferScheduler] Enqueue: " + MakeJobString(job));
                        job.Asset.Lock();
                        m_qJob.Enqueue(job);
                    }
                    m_Semaphore.Release();
                }
            }
            return allScheduledJobs;
        }
        /// <summary>
        /// WaitOne(0) claims one pending signal without blocking and stops when none is left, so
        /// only queued jobs are cancelled. Jobs already running in a worker are not affected, and
        /// the result is always true.
        /// </summary>
        public bool CancelAll()
        {
            while (m_Semaphore.WaitOne(0))
            {
                ITransferJob job = null;
                lock (m_qJob)
                {
                    if (m_qJob.Count > 0)
                    {
                        job = m_qJob.Dequeue();
                        Logger.WriteInformation("[TransferScheduler] Dequeue to cancel: " + MakeJobString(job));
                    }
                }
                if (job != null)
                {
                    job.Cancel();
                    job.Asset.Unlock();
                    RemoveJob(job);
                }
            }
            return true;
        }
        public void Dispose()
        {
            Logger.WriteInformation("[TransferScheduler] Dispose: threads=" + m_Threads.Count.ToString());
            if (m_Threads.Count > 0)
            {
                // Drains the queue first, so the per-thread releases that follow find it empty and
                // make every worker quit.
                CancelAll();
                m_Semaphore.Release(m_Threads.Count());
                for (int i = 0; i < m_Threads.Count; i++)
                {
                    // Join waits for any transfer still in progress to finish.
                    m_Threads[i].Join();
                }
                m_Threads.Clear();
            }
            m_Semaphore.Dispose();
        }
    }
}
