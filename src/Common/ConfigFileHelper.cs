using Newtonsoft.Json;
using PELDERIX.PrintAgent3.Models;
using System;
using System.IO;

namespace PELDERIX.PrintAgent3.Common
{
    /// <summary>
    /// Loads and saves the local settings file (FileHelper.ConfigFile).
    /// </summary>
    public static class ConfigFileHelper
    {
        public static LocalSettings LocalSetting { get; set; }

        /// <summary>
        /// Reads the settings file, writing the defaults first when there is none: no UId until
        /// the first config download, the machine's name as the agent's name, no proxy.
        /// </summary>
        public static void CreateAndInitConfig()
        {
            if (!File.Exists(FileHelper.ConfigFile))
            {
                Directory.CreateDirectory(FileHelper.DataFolder);
                LocalSetting = new LocalSettings() { UId = Guid.Empty, AgentName = Environment.MachineName };
                SaveConfig();
            }

            LocalSetting = JsonConvert.DeserializeObject<LocalSettings>(File.ReadAllText(FileHelper.ConfigFile));
        }

        public static void SaveConfig()
        {
            File.WriteAllText(FileHelper.ConfigFile, JsonConvert.SerializeObject(LocalSetting, Formatting.Indented));
        }
    }
}
