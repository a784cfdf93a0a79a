/*
 * Runs one terminal operation per process and reports its result. Run tries a named system-wide
 * mutex without waiting, so only one instance does work at a time; if another holds it, a failed
 * result is produced instead. RunWorker dispatches on the "operation" entry to a Controller
 * method, parsing amounts with ParseExactDecimal. The resulting OperationResult goes to
 * SendCallback, which either only logs, prints XML to standard output or POSTs JSON to the
 * callback service. The mutex is released in a finally block after the callback, whether or not
 * the callback succeeded.
 */
using MisaLio.Api.Core;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;

namespace MisaLio.Worker
{
    public static class Worker
    {
        /// <summary>
        /// Set only after WaitOne succeeds, so the finally block releases the mutex only when this
        /// process acquired it here.
        /// </summary>
        private static bool mutexReceived = false;
        // Použito proto, aby bylo možné spustit pouze jednu instanci apliakce najednou.
        // Aplikaci nelze spustit znovu, dokud běží předchozí.
        private static Mutex mutex = new Mutex(true, "MisaLio.Worker.Mutex.1");

        // MISALIO_FUNCTIONS_URL points the callback at another host, such as a service on this machine.
        private static readonly string FUNCTIONS_URL =
            Environment.GetEnvironmentVariable("MISALIO_FUNCTIONS_URL") ?? "https://callback-functions.example";

        private static readonly string CALLBACK_FUNC_URL = "/callback";

        public static void Run(IDictionary<string, string> args, Guid executableId)
        {
            try
            {
                OperationResult result;
                // A zero timeout makes WaitOne return immediately instead of blocking behind a
                // running instance.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    mutexReceived = true;
                    result = RunWorker(args, executableId);
                }
                else
                {
                    // The busy case still builds a failed result so that the caller receives it
                    // through the same callback path.
                    string err = "MisaLio worker již beží. Zrušte aktuální transakci " +
                        "na terminálu a zkuste to znovu.";
                    Program.Logger.Info(
                        $"[{executableId}] {err}");
                    result = new OperationResult();
                    result.Failed(err);
                }
                // The cbid and cid entries are optional; without cbid, SendCallback only logs and
                // nothing is sent.
                SendCallback(result, 
                    args.ContainsKey("cbid") ? args["cbid"] : null,
                    args.ContainsKey("cid") ? args["cid"] : null,
                    executableId);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Releasing in finally frees the mutex even when RunWorker or the callback throws;
                // the exception still reaches Program, which logs it.
                if (mutexReceived)
                {
                    mutex.ReleaseMutex();
                }
            }
        }
        
        /// <summary>
        /// Required keys are read with the indexer, so a missing one (for example pay without
        /// currency) throws KeyNotFoundException up through Run. The invoice entry is optional, and
        /// reversal needs only approvalCode. The maintenance flag goes through Boolean.Parse, so
        /// only "true" or "false" in any letter case is accepted.
        /// </summary>
        static OperationResult RunWorker(IDictionary<string, string> args, Guid executableId)
        {
            Program.Logger.Info(
                $"[{executableId}] Worker running");

            var controller = new Controller();
            OperationResult result = null;
            if (args["operation"] == "check")
                result = controller.Check();
            else if (args["operation"] == "pay")
                result = controller.Pay(ParseExactDecimal(args["amount"]), args["currency"], 
                    (args.ContainsKey("invoice") ? args["invoice"] : null));
            else if (args["operation"] == "cashback")
                result = controller.Cashback(ParseExactDecimal(args["amount"]), ParseExactDecimal(args["cash"]), args["currency"], 
                    (args.ContainsKey("invoice") ? args["invoice"] : null));
            else if (args["operation"] == "refund")
                result = controller.Refund(ParseExactDecimal(args["amount"]), 
                    args["currency"], (args.ContainsKey("invoice") ? args["invoice"] : null));
            else if (args["operation"] == "print")
                result = controller.Print(args["url"]);
            else if (args["operation"] == "closetotal")
                result = controller.CloseTotal();
            else if (args["operation"] == "reversal")
                result = controller.Reversal(args["approvalCode"],
                    (args.ContainsKey("amount") ? (decimal?)ParseExactDecimal(args["amount"]) : null),
                    (args.ContainsKey("currency") ? args["currency"] : null));
            else if (args["operation"] == "testterminal")
                result = controller.TestTerminal(Boolean.Parse(args["maintenance"]));
            else
            {
                // An unknown operation becomes a failed result instead of an exception, so the
                // callback is still sent.
                result = new OperationResult();
                result.Failed("unsupported operation " + args["operation"]);
            }

            // Error and Data are joined in one log entry, and a null value in either prints as
            // empty.
            Program.Logger.Info(
                $"[{executableId}] Worker {result.Status.ToString()}, {result.Error ?? ""}{result.Data ?? ""}");

            return result;
        }

        /// Normalizace desetinného čísla:
        /// - pokud vstup obsahuje tečku, čárky jsou brány jako oddělovač tisíců a jsou odstraněny
        /// - jinak je čárka nahrazena desetinnou tečkou
        static decimal ParseExactDecimal(string input)
        {
            // Examples: "1,234.50" has a dot, so the comma is dropped to give 1234.50; "10,5"
            // becomes "10.5"; "1,234" becomes "1.234", i.e. 1.234, not 1234.
            var decSep = ".";
            // decimal.Parse with a provider uses NumberStyles.Number, which allows group
            // separators, so "1 234,5" parses as 1234.5.
            var groupSep = " ";
            if (input.Contains("."))
                input = input.Replace(",", string.Empty);
            else
                input = input.Replace(",", decSep);
            NumberFormatInfo provider = new NumberFormatInfo
            {
                NumberDecimalSeparator = decSep,
                NumberGroupSeparator = groupSep
            };
            return decimal.Parse(input, provider);
        }
        
        /// <summary>
        /// A null token only logs, the token "ekonom" prints XML to standard output, and any other
        /// token is POSTed with the serialized result. A non-success status throws with the
        /// response body as the message.
        /// </summary>
        static void SendCallback(OperationResult result, string token, string correlationId,
            Guid executableId)
        {
            if (token == null)
            {
                Program.Logger.Info(
                    $"[{executableId}] Callback token is null");
                return;
            }
            if (token == "ekonom")
            {
                Program.Logger.Info(
                    $"[{executableId}] EKONOM callback processing");
                OutputForEkonom(result);
                return;
            }
            Program.Logger.Info(
                $"[{executableId}] Callback sending");
            // The correlation id is set before serialization so it travels inside Payload.
            // NullValueHandling.Ignore then omits every null property from the JSON.
            result.SetCorrelationId(correlationId);
            using (var httpClient = new HttpClient())
            {
                httpClient.BaseAddress = new Uri(FUNCTIONS_URL);
                var content = new StringContent(
                    JsonConvert.SerializeObject(
                        new
                        {
                            Payload = result,
                            Token = token
                        },
                        Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        }
                    ));
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                // The call blocks on .Result because Run and Main are synchronous.
                HttpResponseMessage response = httpClient.PostAsync(CALLBACK_FUNC_URL, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(response.Content.ReadAsStringAsync().Result);
                }
            }
            Program.Logger.Info(
                $"[{executableId}] Callback success");
        }
        

        /// <summary>
        /// Builds an XML document with status, the escaped error and one element per top-level
        /// property of Data, then writes it to standard output. If Data is null or not a JSON
        /// object, the parse exception is swallowed and &lt;data&gt; stays empty.
        /// </summary>
        private static void OutputForEkonom(OperationResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            sb.AppendLine(@"<hub_result>");
            sb.AppendFormat("<status>{0}</status>", result.Status).AppendLine();
            // SecurityElement.Escape returns null for a null Error, which AppendFormat prints as
            // an empty element.
            sb.AppendFormat("<error>{0}</error>", SecurityElement.Escape(result.Error)).AppendLine();
            sb.AppendLine(@"<data>");
            try
            {
                var data = JObject.Parse(result.Data);
                foreach (var jProperty in data.Properties())
                {
                    // EncodeLocalName makes any property name a valid element name, so "card
                    // number" becomes "card_x0020_number". A nested value is written as its
                    // escaped JSON text.
                    sb.AppendFormat("<{0}>{1}</{0}>", System.Xml.XmlConvert.EncodeLocalName(jProperty.Name), SecurityElement.Escape(jProperty.Value.ToString())).AppendLine();
                }
            }
            catch (Exception)
            {
            }
            sb.AppendLine(@"</data>");
            sb.AppendLine(@"</hub_result>");

            Console.WriteLine(sb.ToString());
        }
    }
}
