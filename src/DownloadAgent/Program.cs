/*
 * Entry point of the service process. It first reads DownloadAgent.xml from the common application
 * data folder into `settings`, writing the defaults out when the file or its folder is missing.
 * Only then does it initialize the logger from those settings, because the log mode, level, file
 * name and identifier come from the loaded file. Finally it hands DrataTecService and DummyService
 * to ServiceBase.Run, which blocks while the services run.
 */
using DownloadAgentUtilities;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Xml.Serialization;

namespace DownloadAgent
{
    static class Program
    {
        /// <summary>
        /// Starts as the defaults created in Main and is replaced by the deserialized object when
        /// the file is read.
        /// </summary>
        static private DownloadAgentSettings settings;

        static private void Main()
        {
            settings = new DownloadAgentSettings();
            UpdateSettings();
            InitializeLogger();
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new DrataTecService(),
                new DummyService()
            };
            ServiceBase.Run(ServicesToRun);
        }
        static private void UpdateSettings()
        {
            // Ends with a separator, so the file name can be appended directly.
            string settingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\IxmeZo\EDIUS\Download Agent\";
            string settingsFile = settingsFolder + @"DownloadAgent.xml";

            lock (settings)
            {
                try
                {
                    var serial = new XmlSerializer(typeof(DownloadAgentSettings));
                    using (var stream = new FileStream(settingsFile, FileMode.Open))
                    {
                        // On success the default object is replaced as a whole.
                        settings = serial.Deserialize(stream) as DownloadAgentSettings;
                    }
                }
                catch (FileNotFoundException)
                {
                    // A missing file is created from the current default settings, so the next
                    // start finds one.
                    CreateSettings(settingsFile);
                }
                catch (DirectoryNotFoundException)
                {
                    // A missing folder is created first, then the defaults are written into it.
                    Directory.CreateDirectory(settingsFolder);
                    CreateSettings(settingsFile);
                }
                catch (Exception)
                {
                }
            }
        }

        static private void InitializeLogger()
        {
            // A second initialization is treated as an error.
            if (Logger.IsInitialized)
                throw new Exception("Logger was already Initialized");

            DownloadAgentUtilities.Logger.LoggingMode loggingMode;
            SourceLevels filterLevel;

            try
            {
                // Casting an int to an enum never checks the range, so out-of-range values pass
                // through unchanged. The catch covers other failures, such as a null Log.
                loggingMode = (DownloadAgentUtilities.Logger.LoggingMode)settings.Log.ModeAsInt;
                filterLevel = (SourceLevels)settings.Log.FilterLevelAsInt;
            }
            catch (Exception)
            {
                loggingMode = DownloadAgentUtilities.Logger.LoggingMode.None;
                filterLevel = SourceLevels.Off;
            }

            // A false result throws out of Main, so the services are never run.
            if (false == Logger.Initialize(loggingMode, settings.Log.LogFileName, filterLevel, settings.Log.IdentifierString))
                throw new Exception("Logger cannot be initialized");
        }

        static private void CreateSettings(string settingsFile)
        {
            var serial = new XmlSerializer(typeof(DownloadAgentSettings));
            // FileMode.Create overwrites any existing file. A serialization failure inside is
            // ignored.
            using (var stream = new FileStream(settingsFile, FileMode.Create))
            {
                try
                {
                    serial.Serialize(stream, settings);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
