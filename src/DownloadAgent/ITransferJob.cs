/*
 * Contract for one transfer of a byte range of an asset's file: Transfer runs it, Cancel and
 * WaitForCompleted control it, and Copy takes a range, a byte buffer and the buffer's range.
 */
using System;



namespace DownloadAgent
{
    public interface ITransferJob : IDisposable
    {
        IAsset Asset { get; }
        string FileName { get; }
        Range TransferRange { get; }
        Range ActualRange { get; }
        string ETag { get; set; }
        string CacheToken { get; set; }
        bool Transfer();


        bool Cancel();
        bool WaitForCompleted(int millisecondsTimeout);
        bool Copy(Range rCopy, byte[] buffer, Range rBuffer);


    }
}
