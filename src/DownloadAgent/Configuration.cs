/*
 * Settings classes read and written by XmlSerializer. The constructors fill every member with
 * empty or zero values, so a new object can be written out as an initial settings file.
 */
using System.Xml.Serialization;


namespace DownloadAgent
{
    public class LogSettings
    {
        public string LogFileName { get; set; }
        /// <summary>
        /// Held as an int and cast to an enum by the reader, so any integer round-trips through
        /// XML.
        /// </summary>
        public int ModeAsInt { get; set; }
        public int FilterLevelAsInt { get; set; }
        public string IdentifierString { get; set; }

        public LogSettings()
        {
            LogFileName = "";
            IdentifierString = "";
            FilterLevelAsInt = 0;
            ModeAsInt = 0;
        }
    }
    public class DownloadAgentSettings
    {
        public LogSettings Log { get; set; }

        public DownloadAgentSettings()
        {
            Log = new LogSettings();
        }
    }
}
