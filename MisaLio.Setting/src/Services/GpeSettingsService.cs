/*
 * Keeps a per-user INI file under roaming application data, seeded on first use from the copy
 * beside the executable, and reads or rewrites it line by line as plain text, matching a line when
 * it begins with the key; every call rereads the file from disk.
 */
using System;
using System.IO;

namespace MisaLio.Setting.Services
{
    internal class GpeSettingsService
    {

        private static string ORIGIN_INI_FILE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gpe_config.ini");
        private static string INI_FILE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MisaLio", "gpe_config.ini");

        
        public static string GetValue(string key)
        {
            
            EnsureIniFile();
            string value = null;
            foreach (var line in File.ReadAllLines(INI_FILE_PATH))
            {
                if (line.StartsWith(key))
                {
                    value = line.Replace(key, "").Replace("=", "").Replace("\"", "").Trim();
                    break;
                }
            }

            return value;
        }

        public static void SetValue(string key, string value)
        {
            EnsureIniFile();
            // The whole file is read before the StreamWriter opens it, because opening it empties
            // the file; each line beginning with the key is replaced, and a key with no line is
            // not added.
            var iniFile = File.ReadAllLines(INI_FILE_PATH);
            var writer = new StreamWriter(INI_FILE_PATH);
            foreach (var line in iniFile)
            {
                if (line.StartsWith(key))
                {
                    writer.WriteLine(key + " = " + value);
                }
                else
                {
                    writer.WriteLine(line);
                }
            }
            writer.Flush();
            writer.Close();
        }

        public static string GetIniFilePath() {
            EnsureIniFile();
            return INI_FILE_PATH;
        }

        private static void EnsureIniFile() {

            
            if (File.Exists(INI_FILE_PATH))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(INI_FILE_PATH));
            File.Copy(ORIGIN_INI_FILE_PATH, INI_FILE_PATH, false);

        }


    }
}
