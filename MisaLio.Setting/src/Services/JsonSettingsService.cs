/*
 * Stores string settings as top-level properties of a JSON object in a per-user file under roaming
 * application data. Each get or set reparses the whole file through getFile, and each set writes
 * the whole object back out.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace MisaLio.Setting.Services
{
    internal class JsonSettingsService
    {

        private static string CONFIG_FOLDER_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MisaLio");
        private static string CONFIG_FILE_PATH = Path.Combine(CONFIG_FOLDER_PATH, "ehub_config.json");



        public static string GetValue(string key)
        {
            return (string)getFile()[key];
        }

        public static void SetValue(string key,string value)
        {
            var config = getFile();
            config[key] = value;
            File.WriteAllText(CONFIG_FILE_PATH, config.ToString());
        }

        /// <summary>
        /// Creates the folder, and an empty {} file when none exists, so a first read finds no keys
        /// instead of failing on a missing file.
        /// </summary>
        private static JObject getFile()
        {
            if (!Directory.Exists(CONFIG_FOLDER_PATH)) {
                Directory.CreateDirectory(CONFIG_FOLDER_PATH);
            }
            if (File.Exists(CONFIG_FILE_PATH))
            {
                return JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
            }

            var file = new StreamWriter(CONFIG_FILE_PATH);
            file.WriteLine("{}");
            file.Flush();
            file.Close();
            
            return JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
        }


    }
}
