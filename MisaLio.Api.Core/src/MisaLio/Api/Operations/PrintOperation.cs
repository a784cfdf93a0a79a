/*
 * Prints a document from a URL. It requires a stored printer name, downloads the bytes to a
 * temporary file and passes that file to lp with -d and the printer name. On exit code 0 it
 * reports lp's standard output, and otherwise lp's standard error. Download, process and file
 * errors become a failed result with the innermost exception's message, and the temporary file is
 * deleted whenever the try is reached.
 */
using MisaLio.Api.Core;
using MisaLio.Setting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace MisaLio.Api.Operations
{
    /// <summary>
    /// Downloads the document at the url and prints it on the printer named in the settings with
    /// the system's print command, lp.
    /// </summary>
    internal class PrintOperation : IOperation
    {
        private readonly string url;

        public PrintOperation(string url)
        {
            this.url = url;
        }

        public OperationResult Run(SerializationMode serializationMode)
        {
            var result = new OperationResult();
            string printerName = SettingsService.Instance.Get(SettingsService.SETTING_PRINTER_NAME);
            if (string.IsNullOrEmpty(printerName))
            {
                result.Failed("Tiskárna není nastavena.");
                return result;
            }

            // GetTempFileName creates an empty file; it stays outside the try so that the finally
            // deletes only a file that was actually created.
            string file = Path.GetTempFileName();
            try
            {
                using (var httpClient = new HttpClient())
                {
                    // .Result blocks until the download ends, and its failures arrive wrapped in
                    // an AggregateException, which is why the catch reports GetBaseException's
                    // message.
                    File.WriteAllBytes(file, httpClient.GetByteArrayAsync(url).Result);
                }

                var startInfo = new ProcessStartInfo("lp")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                // ArgumentList passes each argument separately, so a printer name or path
                // containing spaces needs no quoting.
                startInfo.ArgumentList.Add("-d");
                startInfo.ArgumentList.Add(printerName);
                startInfo.ArgumentList.Add(file);
                using (var process = Process.Start(startInfo))
                {
                    string output = process.StandardOutput.ReadToEnd().Trim();
                    string error = process.StandardError.ReadToEnd().Trim();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        result.Failed("Tisk selhal: " + error);
                    else
                        result.Succeeded(new Dictionary<string, string> { { "output", output } }, serializationMode);
                }
            }
            catch (Exception ex)
            {
                result.Failed(ex.GetBaseException().Message);
            }
            finally
            {
                File.Delete(file);
            }
            return result;
        }
    }
}
