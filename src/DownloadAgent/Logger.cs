/*
 * Static front for a single DownloadAgentUtilities.Logger held in the Log property: Initialize
 * creates and configures it, and the Write helpers forward messages tagged with a TraceEventType.
 * Until a logger reports itself initialized, messages go to System.Diagnostics.Trace instead.
 * Exceptions raised by the underlying logger while writing are caught and discarded, so a failing
 * log write does not reach the caller.
 */
using System;
using System.Diagnostics;
using DownloadAgentUtilities;

namespace DownloadAgent
{
    static class Logger
    {
        /// <summary>
        /// Returns false if construction or Initialize throws; if only Initialize throws, Log still
        /// holds the new instance, and IsInitialized then reports whatever that instance says.
        /// </summary>
        public static bool Initialize(DownloadAgentUtilities.Logger.LoggingMode mode, string logFileName, SourceLevels filterLevel, string identifierString = "")
        {
            try
            {
                Log = new DownloadAgentUtilities.Logger();
                Log.Initialize(mode, logFileName, filterLevel, identifierString);
            }
            catch(Exception)
            {
                return false;
            }



            return true;
        }

        public static void Write(TraceEventType type, string message)
        {
            // Falls back to Trace output when no logger is ready, so messages written before
            // Initialize still appear somewhere.
            if (!IsInitialized)
            {
                Trace.WriteLine(String.Format("Logger was not initialized. mesage cannot be logged.\r\nType: {0}, Message:{1}", type.ToString(), message));
                return;
            }

            // Errors from the underlying logger are swallowed here.
            try
            {
                Log.WriteString(type, message);
            }
            catch
            {
            }
        }

        public static void WriteInformation(string message)
        {
            Write(TraceEventType.Information, message);
        }

        public static void WriteWarning(string message)
        {
                Write(TraceEventType.Warning, message);
        }

        public static void WriteError(string message)
        {
                Write(TraceEventType.Error, message);
        }


        public static void WriteException(Exception e)
        {
            if(!IsInitialized)
            {
                Trace.WriteLine(String.Format("Logger was not initialized. mesage cannot be logged.\r\nExceptionMessage:{0}", e.Message));
                return;
            }

            try
            {
                Log.WriteException(TraceEventType.Error, e);
            }
            catch
            {

            }

        }

        public static bool IsInitialized
        {
            get
            {
                // Log is null before Initialize, so reading Log.IsInitialized throws
                // NullReferenceException, which the catch turns into false.
                try
                {
                    return Log.IsInitialized;
                }
                catch
                {
                    return false;
                }

            }
        }

        static DownloadAgentUtilities.Logger Log { get; set; }
    }
}
