using System;
using System.IO;

namespace PELDERIX.PrintAgent3.Common
{
    /// <summary>
    /// The agent's data folder: the settings file and the logs (App.config writes them to its
    /// "logs" folder).
    /// </summary>
    public static class FileHelper
    {
        public const string ConfigFileName = "settings.json";

        public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELDERIX", "PrintAgent3");

        public static string ConfigFile => Path.Combine(DataFolder, ConfigFileName);

        /// <summary>
        /// Deletes log files not written to for 30 days.
        /// </summary>
        public static void PurgeOldFiles()
        {
            var logFolder = new DirectoryInfo(Path.Combine(DataFolder, "logs"));
            if (!logFolder.Exists)
            {
                return;
            }
            foreach (var file in logFolder.GetFiles())
            {
                if (file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30))
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Earlier versions kept the settings file beside the exe: it moves to the data folder,
        /// unless one is already there.
        /// </summary>
        public static void MoveConfigToNewLocation()
        {
            var oldConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
            if (File.Exists(oldConfigFile) && !File.Exists(ConfigFile))
            {
                Directory.CreateDirectory(DataFolder);
                File.Move(oldConfigFile, ConfigFile);
            }
        }
    }
}
