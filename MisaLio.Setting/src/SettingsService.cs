/*
 * Gives the rest of the program one shared, lazily created instance for settings. General values
 * go to the JSON store, while the terminal address and port are also written into the INI file.
 * The constants name the setting keys and the protocol values B and GPE.
 */
using MisaLio.Setting.Services;
using Newtonsoft.Json.Linq;

namespace MisaLio.Setting
{
    public class SettingsService
    {

        public const string SETTING_PRINTER_NAME = "PrinterName";
        public const string SETTING_TERMINAL_PROTOCOL = "TerminalProtocol";
        public const string SETTING_TERMINAL_IP = "TerminalIP";
        public const string SETTING_TERMINAL_PORT = "TerminalPort";
        public const string SETTING_SECURITY_PIN = "SecurityPin";
        public const string SETTING_TERMINAL_PROTO_B = "B";
        public const string SETTING_TERMINAL_PROTO_GPE = "GPE";



        private static SettingsService instance = null;

        public static SettingsService Instance
        {
            get
            {
                if (instance == null) {
                    instance = new SettingsService();
                }
                return instance;
            }
        }

        private SettingsService()
        {
            
        }

        public string GetGpeIniFilePath() { 
            return GpeSettingsService.GetIniFilePath();
        }

        public void UpdateGpeIniFile(string ip, string port) {
            // Wraps each value in double quotes, which GpeSettingsService.GetValue strips again on
            // read; keys with no line in the INI file are left out.
            GpeSettingsService.SetValue(SETTING_TERMINAL_IP, "\"" + ip + "\"");
            GpeSettingsService.SetValue(SETTING_TERMINAL_PORT, "\"" + port + "\"");
        }

        public string Get(string name)
        {
            return JsonSettingsService.GetValue(name);
        }

        public void Set(string name, string value)
        {
            JsonSettingsService.SetValue(name, value);
        }

    }
}
