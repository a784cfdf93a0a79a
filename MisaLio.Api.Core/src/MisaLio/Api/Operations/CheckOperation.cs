/*
 * Checks that the stored terminal protocol is GPE or B. Any other value, null included, fails with
 * that value in the message. Otherwise it returns the protocol, terminal address, port and printer
 * name exactly as they are stored.
 */
using MisaLio.Api.Core;
using MisaLio.Setting;
using System.Collections.Generic;

namespace MisaLio.Api.Operations
{
    /// <summary>
    /// Reports the stored terminal and printer settings without calling the terminal.
    /// </summary>
    internal class CheckOperation : IOperation
    {
        public OperationResult Run(SerializationMode serializationMode)
        {
            var settings = SettingsService.Instance;
            var result = new OperationResult();
            string protocol = settings.Get(SettingsService.SETTING_TERMINAL_PROTOCOL);

            if (protocol != SettingsService.SETTING_TERMINAL_PROTO_B && protocol != SettingsService.SETTING_TERMINAL_PROTO_GPE)
            {
                result.Failed("Neznámý protokol terminálu: " + protocol);
                return result;
            }

            var data = new Dictionary<string, string>();
            // Only the protocol is validated: an empty address, port or printer name is reported
            // as stored.
            foreach (var name in new[] { SettingsService.SETTING_TERMINAL_PROTOCOL, SettingsService.SETTING_TERMINAL_IP, SettingsService.SETTING_TERMINAL_PORT, SettingsService.SETTING_PRINTER_NAME })
            {
                data[name] = settings.Get(name);
            }
            result.Succeeded(data, serializationMode);
            return result;
        }
    }
}
