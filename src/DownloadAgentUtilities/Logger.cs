/*
 * Wraps a trace source that can write to the debug output and to a text file. It is set up once
 * through Initialize, which the two fuller constructors call. The source is named after the entry
 * assembly, and the mode flags decide whether the default listener stays and whether a file
 * listener is added. Each line written gets a timestamp, process id and thread id, and is flushed
 * at once.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace DownloadAgentUtilities
{
    public class Logger
    {
        public enum LoggingMode : uint
        {
            // Enumerate possible logging modes
            None        = 0,
            DebugTrace  = 1,
            File        = 2,
            SystemLog   = 4,
            /// <summary>
            /// All is the three flags combined, 1 | 2 | 4 = 7; modes are tested bit by bit, so any
            /// mix is allowed.
            /// </summary>
            All         = 7
        };
        /// <summary>
        /// Leaves the logger uninitialized; Initialize must run before any write, since the trace
        /// source stays null until then.
        /// </summary>
        public Logger ()
        {
            // Constructor
            IsInitialized = false;
            LogTraceSource = null;
            TraceSourceName = null;
            TraceTextWriterName = null;
            LogFileName = null;
            Mode = LoggingMode.None;
            FilterLevel = SourceLevels.Off;
        }
        public SourceLevels FilterLevel	{ get; protected set; }
        public string LogFileName { get; protected set; }

        protected TraceSource LogTraceSource { get; set; }

        public string TraceSourceName { get; protected set; }
        public string TraceTextWriterName { get; protected set; }

        public LoggingMode Mode { get; protected set; }
        public bool IsInitialized { get; protected set; }

        public void Initialize (LoggingMode mode, string logFileName, SourceLevels filterLevel, string identifierString = "")
        {
            // A logger can be initialized only once; a second call throws.
            if (IsInitialized) {
                throw new Exception ("This Logger was already initialized");
            }


            Assembly asm = Assembly.GetEntryAssembly ();
            string fileName = asm.Location;
            // An entry assembly "Agent.exe" gives "Agent", and with the identifier "x" the name
            // becomes "Agent_x".
            TraceSourceName = Path.ChangeExtension (Path.GetFileName (fileName), null);
			if (identifierString != ""){
				TraceSourceName =  TraceSourceName +"_" + identifierString ;
			}
            LogTraceSource = new TraceSource (TraceSourceName);
            FilterLevel = filterLevel;
            LogTraceSource.Switch.Level = FilterLevel;

            // Without the DebugTrace bit, the default listener, which writes to the debugger, is
            // removed.
            if ((mode & LoggingMode.DebugTrace) != LoggingMode.DebugTrace) {
                LogTraceSource.Listeners.Remove ("Default"); // Remove default listener
            }

            if ((mode & LoggingMode.File) == LoggingMode.File) {
                if (logFileName != null)
                {
                    if (logFileName != "")
                    {
                        string dirname = Directory.GetParent(logFileName).FullName;

                        // An existing folder gets the file opened and closed at once, which
                        // creates the file if it is absent; a missing folder is created instead.
                        if (Directory.Exists(dirname))
                        {
                            using (FileStream fs = File.Open(logFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                            {
                                fs.Close();
                            }
                        }
                        else
                        {
                            Directory.CreateDirectory(dirname);
                        }

                        TraceTextWriterName = TraceSourceName + "_LogFile";

                        // Create new text file listener
                        TextWriterTraceListener lf = new TextWriterTraceListener(logFileName, TraceTextWriterName);

                        LogTraceSource.Listeners.Add(lf);

                        LogFileName = logFileName;
                    }
                    else
                    {
                        throw new ArgumentException("logFileName is empty");
                    }
                }
                else
                {
                    throw new ArgumentNullException("logFileName is null");
                }
            }

            Mode = mode;
            IsInitialized = true;
        }

        public Logger(LoggingMode mode, string logFileName, SourceLevels filterLevel, string identifierString = "")
            : this()
        {
            Initialize(mode, logFileName, filterLevel, identifierString);
        }

        /// <summary>
        /// Passes an empty file name, so with the File bit set this constructor throws an
        /// ArgumentException.
        /// </summary>
        public Logger(LoggingMode mode, SourceLevels filterLevel, string identifierString)
            : this(mode, "", filterLevel, identifierString)
        {
        }

        /// <summary>
        /// The numeric event type also serves as the event id; process id 123, for example, is
        /// written as "00000123".
        /// </summary>
        public void WriteString(TraceEventType type, string str)
        {
            int sevirity = (int)type;
            int pid = Process.GetCurrentProcess().Id;
            int tid = Thread.CurrentThread.ManagedThreadId;

            string message = string.Format("{0} : [PID>{1}][TID>{2}] : {3}"
                                            , System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")
                                            , pid.ToString("D8")
                                            , tid.ToString("D8")
                                            , str);

            LogTraceSource.TraceEvent(type, sevirity, message);
            LogTraceSource.Flush();  // Makes sure that messages are written instantly
        }

        public void WriteException(TraceEventType type, Exception e)
        {
            // The message and the stack trace are joined by a CRLF line break.
            string str = e.Message + "\r\n" + e.StackTrace;
            WriteString(type, str);
        }
    }
}
