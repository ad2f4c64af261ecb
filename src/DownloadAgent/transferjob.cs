using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;

namespace DownloadAgent
{
    public class TransferJob : ITransferJob, IDisposable
    {
        private IAsset m_asset = null;

        private string m_FileName;
        private string m_HttpUrl;

        private Range m_range;
        /// <summary>
        /// Starts equal to the requested range. Its count is set to the number of bytes actually
        /// obtained, which can be smaller near the end of the file.
        /// </summary>
        private Range m_rActual;

        /// <summary>
        /// Holds the fetched bytes; Copy locks on it because Seek and Read share one position.
        /// </summary>
        private MemoryStream m_ms;

        private System.Threading.ManualResetEvent m_eventCancel;
        /// <summary>
        /// Set once Transfer ends, whether it succeeded or failed; WaitForCompleted and Copy look
        /// at the stored exception only after it is set.
        /// </summary>
        private System.Threading.ManualResetEvent m_eventCompleted;
        private Exception m_excption;

        private bool m_bTransferred;
        private bool m_bCanceled;

        private object m_lockObj;

        public IAsset Asset
        {
            get { return m_asset; }
        }

        public string FileName
        {
            get { return m_FileName; }
        }

        public Range TransferRange
        {
            get { return m_range; }
        }

        public Range ActualRange
        {
            get { return m_rActual; }
        }

        public string CacheToken { get; set; }
        public string ETag { get; set; }

        public TransferJob(IAsset asset, string FileName, string HttpUrl, Range range)
        {
            this.m_asset = asset;
            this.m_FileName = FileName;
            this.m_HttpUrl = HttpUrl;
            this.m_range = range;
            this.m_rActual = range;

            this.m_ms = new MemoryStream();

            this.m_eventCancel = new System.Threading.ManualResetEvent(false);
            this.m_eventCompleted = new System.Threading.ManualResetEvent(false);

            this.m_bTransferred = false;
            this.m_bCanceled = false;

            this.m_lockObj = new Object();
        }

        public void Dispose()
        {
            m_ms.Dispose();
            m_eventCancel.Dispose();
            m_eventCompleted.Dispose();
        }

        public static long GetAssetSize(string httpUrl)
        {
            if (httpUrl.StartsWith("file://"))
            {
                string filePath = httpUrl.Substring(7);
                if (!File.Exists(filePath))
                    throw new FileNotFoundException("FileName: " + filePath);

                FileInfo info = new FileInfo(filePath);
                return info.Length;
            }
            else if (httpUrl.StartsWith("http://"))
            {
                HttpRequest httpRequest = new HttpRequest();
                httpRequest.MethodType = HttpRequest.RequestMethodType.Head;

                using (HttpRequestResult httpRequestResult = httpRequest.Request(httpUrl))
                {
                    if (httpRequestResult.Response.StatusCode != System.Net.HttpStatusCode.OK)
                        return -1;
                    else
                    {
                        string contentLength = httpRequestResult.Response.GetResponseHeader("Content-Length");
                        long cl = 0;
                        bool ret = Int64.TryParse(contentLength, out cl);
                        if (!ret)
                            return -1;
                        else
                            return cl;
                    }
                }
            }
            else
                return -1;
        }

        public bool Transfer()
        {
            try
            {
                // Marking the job as started under the lock means that a Cancel after this point
                // waits for completion, while a Cancel before it makes the job fail here.
                lock (m_lockObj)
                {
                    m_bTransferred = true;
                    if (m_bCanceled)
                        throw new Exception();
                }

                string ETag = "";
                bool bProgress = false;

                if (m_HttpUrl.StartsWith("file://"))
                {
                    using (FileStream filestream = File.Open(m_HttpUrl.Substring(7), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        filestream.Seek(m_range.start, SeekOrigin.Begin);
                        // Sizing the stream to the requested count first makes GetBuffer big
                        // enough to read into directly; the second SetLength trims it to the bytes
                        // read. For example, start 900 with count 256 on a 1000-byte file reads
                        // 100 bytes and sets the actual count to 100.
                        m_ms.SetLength(m_range.count);

                        int read = filestream.Read(m_ms.GetBuffer(), 0, (int)m_range.count);
                        m_ms.SetLength(read);
                        m_rActual.count = read;

                        bProgress = true;
                    }
                }
                else if (m_HttpUrl.StartsWith("http://"))
                {
                    bool bRequest = true;

                    // With a known ETag, a HEAD request is made first. If the server returns the
                    // same ETag, no GET follows, nothing counts as progress and the cache is not
                    // written.
                    if (this.ETag != "")
                    {
                        HttpRequest etagRequest = new HttpRequest();
                        etagRequest.MethodType = HttpRequest.RequestMethodType.Head;
                        using (HttpRequestResult etagResult = etagRequest.Request(m_HttpUrl))
                        {
                            string currentEtag = etagResult.Response.GetResponseHeader("Etag");
                            if (currentEtag == this.ETag)
                                bRequest = false;
                        }
                    }
                    if (bRequest)
                    {
                        HttpRequest httpRequest = new HttpRequest();

                        // The header's end is inclusive, hence end - 1; a range from 0 with end
                        // 262144 gives "bytes=0-262143".
                        string rangeHearderValue = string.Format("bytes={0}-{1}", m_range.start.ToString(), (m_range.end - 1).ToString());
                        httpRequest.OriginalRequestHeaders.Add("Range", rangeHearderValue);
                        if (this.ETag != "")
                            httpRequest.OriginalRequestHeaders.Add("If-none-match", "\"" + this.ETag + "\"");

                        using (HttpRequestResult result = httpRequest.Request(m_HttpUrl))
                        {
                            // Answers 200 and 206 carry data. A 304 reply to the If-None-Match
                            // header passes with nothing read, and any other status throws.
                            if (result.Response.StatusCode == System.Net.HttpStatusCode.OK ||
                                result.Response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                            {
                                ETag = result.Response.GetResponseHeader("Etag");
                                // The body is kept only when the server sends no ETag or one that
                                // differs from the job's.
                                if (String.IsNullOrEmpty(ETag) || ETag!=this.ETag)
                                {
                                    using (MemoryStream msServerResponse = result.ResultAsMemoryStream())
                                    {
                                        // A 200 answer holds the whole file, so the range's bytes start at its start.
                                        if (result.Response.StatusCode == System.Net.HttpStatusCode.OK)
                                            msServerResponse.Seek(Math.Min(m_range.start, msServerResponse.Length), SeekOrigin.Begin);
                                        msServerResponse.CopyTo(m_ms);
                                        m_ms.Seek(0, SeekOrigin.Begin);
                                        m_rActual.count = m_ms.Length;
                                    }
                                }

                                // The cache is written when a cache token is set, or when the old
                                // and new ETags differ and at least one of them is non-empty.
                                if (!String.IsNullOrEmpty(this.CacheToken) || ((!String.IsNullOrEmpty(ETag) || !String.IsNullOrEmpty(this.ETag)) && ETag != this.ETag))
                                {
                                    bProgress = true;

                                    long originalSize = m_asset.GetOriginalFileSize(FileName, this.CacheToken);
                                    long actualFileSize = 0;

                                    // Retrieve the actual file size from Content-Range; without one, or with an unknown total, the known size stays
                                    string currentContentRange = result.Response.GetResponseHeader("Content-Range");
                                    string parsedContentRange = currentContentRange.Trim(new char[] { '"' });
                                    // A value such as "bytes 0-99/1000" splits on '/' to give a
                                    // total of 1000, which replaces the recorded size when the two
                                    // differ.
                                    string[] contentRangeParts = parsedContentRange.Split('/');
                                    if (contentRangeParts.Length < 2 || !Int64.TryParse(contentRangeParts[1], out actualFileSize))
                                        actualFileSize = originalSize;

                                    if (originalSize != actualFileSize)
                                    {
                                        m_asset.SetOriginalFileSize(FileName, actualFileSize, CacheToken);
                                    }
                                }
                            }
                            else if (result.Response.StatusCode != System.Net.HttpStatusCode.NotModified)
                                throw new System.Net.WebException("StatusCode is not OK. StatusCode: " + result.Response.StatusCode.ToString());
                        }
                    }
                }
                else
                {
                    throw new System.ArgumentException();
                }

                // Completion is signalled before the cache write, so waiting threads can copy from
                // the stream while that write runs.
                m_eventCompleted.Set();

                if (bProgress)
                {
                    m_asset.WriteToCache(this.m_FileName, this.m_rActual, this.CacheToken, ETag, m_ms);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception is stored before the event is set, so a waiter woken by the event
                // always finds the error.
                m_excption = ex;
                m_eventCompleted.Set();
            }
            return false;
        }

        /// <summary>
        /// If Transfer has not started, the job is only marked canceled and true is returned at
        /// once; Transfer then fails as soon as it starts. Otherwise the cancel event is set and
        /// the call blocks until Transfer finishes. The WaitOne without a timeout always returns
        /// true, so this path returns true as well.
        /// </summary>
        public bool Cancel()
        {
            lock (m_lockObj)
            {
                m_bCanceled = true;
                if (!m_bTransferred)
                    return true;
            }
            m_eventCancel.Set();

            if (!m_eventCompleted.WaitOne())
                return false;
            else
                return true;
        }

        /// <summary>
        /// Returns false on timeout, rethrows the transfer's exception, and returns true once the
        /// data is ready.
        /// </summary>
        public bool WaitForCompleted(int millisecondsTimeout)
        {
            if (!m_eventCompleted.WaitOne(millisecondsTimeout))
                return false;
            if (m_excption != null)
                throw m_excption;

            return true;
        }

        /// <summary>
        /// Never blocks: it returns false while the transfer is unfinished.
        /// </summary>
        public bool Copy(Range rCopy, byte[] buffer, Range rBuffer)
        {
            if (!m_eventCompleted.WaitOne(0))
                return false;

            if (m_excption != null)
                throw m_excption;

            // relativeOffset is where the copy starts in the job's data, and offset is where it
            // lands in the caller's buffer. With a job start of 1000, a copy of 100 bytes from
            // 1200 and a buffer starting at 1100, stream bytes 200 to 299 go to buffer positions
            // 100 to 199.
            int relativeOffset = (int)(rCopy.start - m_range.start);
            int offset = (int)(rCopy.start - rBuffer.start);
            int count = (int)rCopy.count;

            lock (m_ms)
            {
                m_ms.Seek(relativeOffset, SeekOrigin.Begin);
                m_ms.Read(buffer, offset, count);
            }

            return true;
        }
    }
}
