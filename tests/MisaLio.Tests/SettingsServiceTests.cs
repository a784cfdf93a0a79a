/*
 * These tests exercise SettingsService, which is used through its singleton instance, so values
 * set in one test stay visible to later ones. The tests check that a value set is written to a
 * JSON file under the test config folder and read back, and that UpdateGpeIniFile rewrites the
 * address lines of a copied INI file. A Controller in XML mode must also report the stored
 * settings as XML elements.
 */
using System.IO;
using System.Xml.Linq;
using MisaLio.Api.Core;
using MisaLio.Setting;
using Xunit;

namespace MisaLio.Tests
{
    public class SettingsServiceTests
    {
        [Fact]
        public void SetValueIsReadBackFromTheJsonFile()
        {
            SettingsService.Instance.Set(SettingsService.SETTING_PRINTER_NAME, "Pokladna");

            Assert.Equal("Pokladna", SettingsService.Instance.Get(SettingsService.SETTING_PRINTER_NAME));
            // An unknown key returns null rather than throwing.
            Assert.Null(SettingsService.Instance.Get("NoSuchKey"));
            Assert.True(File.Exists(Path.Combine(TestConfigFolder.Path, "MisaLio", "ehub_config.json")));
        }

        [Fact]
        public void UpdateGpeIniFileRewritesTheAddressLinesOfTheCopy()
        {
            SettingsService.Instance.UpdateGpeIniFile("127.0.0.5", "2051");

            string path = SettingsService.Instance.GetGpeIniFilePath();
            string[] lines = File.ReadAllLines(path);

            Assert.Equal(Path.Combine(TestConfigFolder.Path, "MisaLio", "gpe_config.ini"), path);
            Assert.Contains("TerminalIP = \"127.0.0.5\"", lines);
            Assert.Contains("TerminalPort = \"2051\"", lines);
            Assert.Contains("[Terminal]", lines);
            // The copy has as many lines as the template in the application base directory, so the
            // address lines are rewritten in place and none are added.
            Assert.Equal(File.ReadAllLines(Path.Combine(System.AppContext.BaseDirectory, "gpe_config.ini")).Length, lines.Length);
        }

        [Fact]
        public void ControllerInXmlModeWritesTheDataAsXml()
        {
            SettingsService.Instance.Set(SettingsService.SETTING_TERMINAL_PROTOCOL, SettingsService.SETTING_TERMINAL_PROTO_GPE);
            SettingsService.Instance.Set(SettingsService.SETTING_TERMINAL_IP, "127.0.0.1");

            // Check returns its data as XML text whose elements are named after the setting keys
            // set just above.
            var result = new Controller(SerializationMode.XML).Check();

            Assert.Equal(OperationStatus.OK, result.Status);
            var data = XElement.Parse(result.Data);
            Assert.Equal("GPE", (string)data.Element(SettingsService.SETTING_TERMINAL_PROTOCOL));
            Assert.Equal("127.0.0.1", (string)data.Element(SettingsService.SETTING_TERMINAL_IP));
        }
    }
}
