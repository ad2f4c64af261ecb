/*
 * Settings for the handler's local cache: the storage folder, its size limit and a local server
 * string, stored as StratusAgent.xml under the common application data folder. The byte size is
 * excluded from XML, so it persists only through the public storageSizeInMB property.
 * SetDefaultSettingsValue derives the default size from the free space on the storage drive.
 * LoadSettings blanks any storage path that is not rooted.
 */
using Generics;
using System;
using System.IO;
using System.Xml.Serialization;

namespace DownloadAgentHandler
{
    [Serializable]
    public class StratusAgentSettings : GenericSettings<StratusAgentSettings>
    {
        [NonSerialized]
        [XmlIgnore]
        public long storageSize;
        public string storagePath;
        public string LocalServer;
        public StratusAgentSettings()
        {
            // 8 GiB and a folder under the shared videos folder are used if the free-space query
            // in SetDefaultSettingsValue fails.
            storageSize = 8L * 1024 * 1024 * 1024;
            string movies_folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos);
            storagePath = Path.Combine(movies_folder, "STRATUS Cache");
            LocalServer = "";
        }

        public long storageSizeInMB
        {
            get
            {
                // Whole MiB only: integer division drops any remainder below 1 MiB.
                return (storageSize / 1024 / 1024);
            }
            set
            {
                storageSize = value * 1024 * 1024;
            }
        }
        protected override void SetDefaultSettingsValue()
        {
            StratusAgentSettings new_setting = new StratusAgentSettings();
            try
            {
                string movies_folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos);
                new_setting.storagePath = Path.Combine(movies_folder, "STRATUS Cache");
                string root = System.IO.Path.GetPathRoot(new_setting.storagePath);
                var drive_info = new System.IO.DriveInfo(root);
                long free_space = drive_info.TotalFreeSpace;
                // Free space minus 10 GiB, clamped to between 1 GiB and 8 GiB. For example, 15 GiB
                // free gives 5 GiB, 30 GiB gives 8 GiB, and 5 GiB gives -5 GiB, which is raised to
                // 1 GiB.
                free_space = Math.Max(Math.Min(free_space - 10L * 1024 * 1024 * 1024, 8L * 1024 * 1024 * 1024), 1L * 1024 * 1024 * 1024);// delta is 10G, max is 8G
                new_setting.storageSize = free_space;
            }
            catch (Exception)
            {
                // Any failure, such as a path with no drive root, falls back to the constructor
                // defaults.
                new_setting = new StratusAgentSettings();
            }
            storagePath = new_setting.storagePath;
            storageSize = new_setting.storageSize;
            LocalServer = new_setting.LocalServer;
        }
    }

    public class StratusAgentSettingsFileInfo : GenericSettingsFileInfo
    {
        public StratusAgentSettingsFileInfo()
        {
            SettingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\IxmeZo\EDIUS\Download Agent\";
            SettingsFile = @"StratusAgent.xml";
        }
    }

    public class StratusAgentSettingsIO : GenericsSettingsIO<StratusAgentSettings, StratusAgentSettingsFileInfo>
    {
        public new static StratusAgentSettings LoadSettings()
        {
            StratusAgentSettings retSettings = GenericsSettingsIO<StratusAgentSettings, StratusAgentSettingsFileInfo>.LoadSettings();
            // A relative path is replaced by an empty string, leaving the caller to treat it as
            // unset.
            if (!string.IsNullOrEmpty(retSettings.storagePath))
            {
                if (!Path.IsPathRooted(retSettings.storagePath))
                {
                    retSettings.storagePath = "";
                }
            }
            return retSettings;
        }
    }
}
