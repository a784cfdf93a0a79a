// Example of the libraries: stores the terminal for the Worker, shows the stored settings and the
// GPE INI copy, then asks the terminal for the command the Worker has no operation for.
//   dotnet run --project examples -- GPE|B ADDRESS PORT [PRINTER]
using MisaLio.Api.Core.Services.Terminal.GPE;
using MisaLio.Api.Core.Services.Terminal.MONET;
using MisaLio.Setting;
using System;
using System.IO;

namespace MisaLio.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 marks bad arguments, 1 a failed terminal command and 0 success.
            if (args.Length < 3 || (args[0] != SettingsService.SETTING_TERMINAL_PROTO_GPE && args[0] != SettingsService.SETTING_TERMINAL_PROTO_B))
            {
                Console.Error.WriteLine("použití: GPE|B ADRESA PORT [TISKÁRNA]");
                return 2;
            }
            // The port stays text for the settings and is parsed only when a client is created, so
            // a non-numeric port throws FormatException there, after the settings have already
            // been saved.
            string protocol = args[0], address = args[1], port = args[2];

            var settings = SettingsService.Instance;
            settings.Set(SettingsService.SETTING_TERMINAL_PROTOCOL, protocol);
            settings.Set(SettingsService.SETTING_TERMINAL_IP, address);
            settings.Set(SettingsService.SETTING_TERMINAL_PORT, port);
            // Without a fourth argument, the printer setting keeps whatever was stored before.
            if (args.Length > 3)
            {
                settings.Set(SettingsService.SETTING_PRINTER_NAME, args[3]);
            }
            // The INI copy is given the same address and port as the settings written above.
            settings.UpdateGpeIniFile(address, port);

            Console.WriteLine("Uložená nastavení:");
            foreach (var name in new[] { SettingsService.SETTING_TERMINAL_PROTOCOL, SettingsService.SETTING_TERMINAL_IP, SettingsService.SETTING_TERMINAL_PORT, SettingsService.SETTING_PRINTER_NAME })
            {
                Console.WriteLine("  {0} = {1}", name, settings.Get(name));
            }
            string iniFilePath = settings.GetGpeIniFilePath();
            Console.WriteLine("Kopie GPE INI: {0}", iniFilePath);
            foreach (var line in File.ReadAllLines(iniFilePath))
            {
                Console.WriteLine("  " + line);
            }

            bool success;
            // The client is built from the command-line arguments, not from the stored settings,
            // and is disposed after its one command.
            if (protocol == SettingsService.SETTING_TERMINAL_PROTO_GPE)
            {
                using (var client = new GpeClient(address, int.Parse(port)))
                {
                    var result = client.SubTotals();
                    success = result.Success;
                    Console.WriteLine("SubTotals: {0}", success ? "úspěch" : "chyba: " + result.Error.Message);
                    // Console.Write prints nothing when Response is null, so on failure only the
                    // error line appears.
                    Console.Write(result.Response);
                }
            }
            else
            {
                using (var client = new BClient(address, int.Parse(port)))
                {
                    var result = client.TMSCallN();
                    success = result.Success;
                    Console.WriteLine("TMSCallN: {0}", success ? "úspěch" : "chyba: " + result.Error.Message);
                    Console.Write(result.Response);
                }
            }
            return success ? 0 : 1;
        }
    }
}
