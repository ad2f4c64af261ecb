/*
 * Reads and writes a settings class as XML at a path that a file-info class supplies. A settings
 * type derives from GenericSettings of itself, so defaults can be built generically. LoadSettings
 * writes or returns defaults when the file cannot be read, and SaveSettings overwrites the file.
 */
using System;

using System.Xml.Serialization;
using System.IO;

namespace Generics
{
    public class GenericSettings<SettingsType> where SettingsType : GenericSettings<SettingsType>, new()
    {
        public static SettingsType GetDefaultSettings()
        {
            SettingsType settings = new SettingsType();
            // Besides setting values in its constructor, a settings type can fill defaults by
            // overriding this hook.
            settings.SetDefaultSettingsValue();

            return (settings);
        }

        protected virtual void SetDefaultSettingsValue()
        {
        }
    }

    public class GenericSettingsFileInfo
    {
        public string SettingsFolder { get; protected set; }
        public string SettingsFile { get; protected set; }
    }

    public class GenericsSettingsIO<SettingsType, SettingsFileInfoType> where SettingsType : GenericSettings<SettingsType>, new()
                                                                       where SettingsFileInfoType : GenericSettingsFileInfo, new()
    {
        private static SettingsType GetDefaultSettings()
        {
            return GenericSettings<SettingsType>.GetDefaultSettings();
        }

        /// <summary>
        /// Writes the given settings, or fresh defaults when none are given, and returns what was
        /// written; FileMode.Create replaces any existing file.
        /// </summary>
        private static SettingsType CreateSettings(string settingsFile, SettingsType settings = null)
        {
            if (settings == null)
                settings = GetDefaultSettings();

            XmlSerializer serializer = new XmlSerializer(typeof(SettingsType));
            using (FileStream fs = new FileStream(settingsFile, FileMode.Create))
            {
                try
                {
                    serializer.Serialize(fs, settings);
                }
                catch
                {
                    throw;
                }
            }

            return (settings);
        }

        public static SettingsType LoadSettings()
        {
            SettingsType settings;
            SettingsFileInfoType settingsFileInfo = new SettingsFileInfoType();
            string folder = settingsFileInfo.SettingsFolder;
            // Folder and file name are joined with no separator, so the folder must end in one.
            string file = folder + settingsFileInfo.SettingsFile;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SettingsType));
                using (FileStream fs = new FileStream(file, FileMode.Open))
                {
                    settings = (serializer.Deserialize(fs) as SettingsType);
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file is created with defaults; when the folder is missing, it is
                // created first.
                settings = CreateSettings(file);
            }
            catch (DirectoryNotFoundException)
            {
                Directory.CreateDirectory(folder);
                settings = CreateSettings(file);
            }
            catch (System.Exception)
            {
                // Any other failure, such as malformed XML, returns defaults in memory and leaves
                // the file as it is.
                settings = GetDefaultSettings();
            }

            return (settings);
        }

        public static void SaveSettings(SettingsType settings)
        {
            SettingsFileInfoType settingsFileInfo = new SettingsFileInfoType();
            string folder = settingsFileInfo.SettingsFolder;
            string file = folder + settingsFileInfo.SettingsFile;

            try
            {
                // The folder is created if it is absent, then the file is overwritten with the
                // given settings.
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                CreateSettings(file, settings);
            }
            catch
            {
                throw;
            }
        }
    }
}
