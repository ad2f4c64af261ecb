/*
 * Describes the service's settings and the file that stores them, so that the shared XML loader
 * and saver can read and write them without code of their own.
 */
using System;

namespace DownloadAgent
{
    [Serializable]
    public class DrataTecServiceSettings : Generics.GenericSettings<DrataTecServiceSettings>
    {
        public int Port { get; set; }

        public DrataTecServiceSettings()
        {
            // Set in the constructor, so both the default settings and any XML file that lacks a
            // Port element end up with this port.
            this.Port = 46351;
        }
    }

    public class DrataTecServiceSettingsFileInfo : Generics.GenericSettingsFileInfo
    {
        public DrataTecServiceSettingsFileInfo()
        {
            // Ends in a backslash because the loader joins the folder and the file name with no
            // separator.
            this.SettingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\IxmeZo\EDIUS\Download Agent\";
            this.SettingsFile = @"DrataTecService.xml";
        }
    }

    public class DrataTecServiceSettingsIO : Generics.GenericsSettingsIO<DrataTecServiceSettings, DrataTecServiceSettingsFileInfo>
    {
    }
}
