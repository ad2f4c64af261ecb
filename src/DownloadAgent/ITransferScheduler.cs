/*
 * Schedule turns a requested range of an asset's file at an HTTP URL into a list of transfer jobs;
 * CancelAll and Dispose end the scheduler's work.
 */
using System;
using System.Collections.Generic;

namespace DownloadAgent
{
    public interface ITransferScheduler
    {
        List<ITransferJob> Schedule(IAsset asset, string FileName, string cache_token,string etag, string HttpUrl, Range rReq);
        bool CancelAll();
        void Dispose();
    }
}
