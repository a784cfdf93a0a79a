using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using MisaLio.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MisaLio.Tests
{
    /// <summary>
    /// The stand-ins the Worker runs against: both terminals with a card limit of 300, the
    /// callback service and a web server with one document to print.
    /// </summary>
    public class WorkerFixture : IDisposable
    {
        public const string DOCUMENT = "Účtenka č. 1";

        public GpeTerminalStub Gpe { get; } = new GpeTerminalStub(0, 300m);
        public BTerminalStub B { get; } = new BTerminalStub(0, 300m);
        public CallbackServiceStub Callback { get; }
        /// <summary>
        /// Chosen once for the fixture; the refund test hands it to the child through
        /// MISALIO_FUNCTIONS_URL.
        /// </summary>
        public int CallbackPort { get; } = FreePort();
        public string DocumentUrl { get; }

        private readonly HttpListener documents = new HttpListener();

        public WorkerFixture()
        {
            Gpe.Start();
            B.Start();
            Callback = new CallbackServiceStub(CallbackPort);
            Callback.Start();

            // A second free port for the documents; HttpListener prefixes must end with a slash.
            DocumentUrl = "http://127.0.0.1:" + FreePort() + "/";
            documents.Prefixes.Add(DocumentUrl);
            documents.Start();
            // Answers every request with the same UTF-8 body whatever the path, so any URL under
            // DocumentUrl, such as receipt.txt, returns DOCUMENT.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await documents.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes(DOCUMENT);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port; the listener is stopped
            // straight away so a stub or listener can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public object Settings(string protocol, int? port = null)
        {
            // WorkerRun serializes this anonymous object into the settings file. With no port
            // given, protocol "B" takes B's port and any other protocol, null included, takes the
            // GPE port. For example, Settings("B") gives TerminalPort = B.Port as text, and
            // Settings(null) gives a null TerminalProtocol with Gpe.Port.
            return new
            {
                TerminalProtocol = protocol,
                TerminalIP = "127.0.0.1",
                TerminalPort = (port ?? (protocol == "B" ? B.Port : Gpe.Port)).ToString(),
                PrinterName = "Pokladna"
            };
        }

        public void Dispose()
        {
            Gpe.Dispose();
            B.Dispose();
            Callback.Dispose();
            documents.Close();
        }
    }

    /// <summary>
    /// xUnit builds one WorkerFixture for every class in the "Worker" collection and disposes it
    /// after the collection's last test.
    /// </summary>
    [CollectionDefinition("Worker")]
    public class WorkerCollection : ICollectionFixture<WorkerFixture>
    {
    }

    /// <summary>
    /// The Worker program run as its caller runs it, one process per URL; only one may run at a
    /// time, so these tests run one after another.
    /// </summary>
    [Collection("Worker")]
    public class WorkerTests
    {
        private readonly WorkerFixture stubs;

        public WorkerTests(WorkerFixture stubs)
        {
            this.stubs = stubs;
        }

        private static string Data(XElement result, string name)
        {
            // Casting a missing child element to string gives null, which the NotNull checks test
            // for; a missing data element throws instead.
            return (string)result.Element("data").Element(name);
        }

        private static void AssertOk(XElement result)
        {
            // The whole reply is the failure message, so the error text shows when the status is
            // not OK.
            Assert.True("OK" == (string)result.Element("status"), result.ToString());
        }

        private static void AssertFailed(XElement result, string error)
        {
            Assert.Equal("FAILED", (string)result.Element("status"));
            // Only a part of the error text is matched, not the whole message.
            Assert.Contains(error, (string)result.Element("error"));
        }

        [Fact]
        public void CheckAnswersTheStoredSettings()
        {
            // check answers from the stored settings, so the port must come back as B's port.
            var result = WorkerRun.Run("misalio://check?cbid=ekonom", stubs.Settings("B"));

            AssertOk(result);
            Assert.Equal("B", Data(result, "TerminalProtocol"));
            Assert.Equal(stubs.B.Port.ToString(), Data(result, "TerminalPort"));
            Assert.Equal("Pokladna", Data(result, "PrinterName"));
        }

        [Fact]
        public void PayWithADecimalCommaOnGpeAnswersTheResponseAndLogs()
        {
            // "100,50" uses a comma as decimal separator; the reply is parsed with the invariant
            // culture, so it must read 100.5.
            var run = new WorkerRun("misalio://pay?amount=100,50&currency=CZK&invoice=F77&cbid=ekonom", stubs.Settings("GPE"));
            var result = run.Result();

            AssertOk(result);
            Assert.Equal("NORMAL_PURCHASE", Data(result, "transactionType"));
            Assert.Equal(100.5m, decimal.Parse(Data(result, "amount"), System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal("CZK", Data(result, "currency"));
            Assert.Equal("F77", Data(result, "invoiceNumber"));
            Assert.NotNull(Data(result, "approvalCode"));
            Assert.NotNull(Data(result, "transactionId"));
            // Both logs sit in this run's own folder, so their lines come from this run alone.
            Assert.Contains("Worker OK", run.Log("worker-log.txt"));
            Assert.Contains("Begin Purchase", run.Log("terminal-gpe-log.txt"));
        }

        [Fact]
        public void EncodedSeparatorsStayInTheirValue()
        {
            // %26 and %3D decode to & and =, giving F&77=1 as one invoice value instead of
            // splitting it into another parameter.
            var result = WorkerRun.Run("misalio://pay?amount=10&currency=CZK&invoice=F%2677%3D1&cbid=ekonom", stubs.Settings("GPE"));

            AssertOk(result);
            Assert.Equal("F&77=1", Data(result, "invoiceNumber"));
        }

        [Fact]
        public void PayOverTheCardLimitFailsWithThePartialApproval()
        {
            // 500 is above the 300 limit the fixture gives terminal B.
            var result = WorkerRun.Run("misalio://pay?amount=500&currency=CZK&cbid=ekonom", stubs.Settings("B"));

            AssertFailed(result, "Transakce byla zrušena");
        }

        [Fact]
        public void CashbackOnBChargesGoodsAndCash()
        {
            var result = WorkerRun.Run("misalio://cashback?amount=100&cash=10&currency=CZK&invoice=X1&cbid=ekonom", stubs.Settings("B"));

            AssertOk(result);
            Assert.Equal("PURCHASE_WITH_CASHBACK", Data(result, "transactionType"));
            // The reported amount is goods plus cash: 100 + 10 = 110.
            Assert.Equal("110", Data(result, "amount"));
            Assert.NotNull(Data(result, "sequenceId"));
        }

        [Fact]
        public void CashbackOnGpeIsNotSupported()
        {
            var result = WorkerRun.Run("misalio://cashback?amount=100&cash=10&currency=CZK&cbid=ekonom", stubs.Settings("GPE"));

            AssertFailed(result, "GPE tuto operaci nepodporuje");
        }

        [Fact]
        public void RefundIsPostedToTheCallbackService()
        {
            // With MISALIO_FUNCTIONS_URL set, the reply is expected at the callback service and
            // not on standard output; cbid arrives as Token and cid as CorrelationId.
            var run = new WorkerRun("misalio://refund?amount=12.30&currency=EUR&cbid=token-1&cid=corr-9", stubs.Settings("B"),
                new Dictionary<string, string> { { "MISALIO_FUNCTIONS_URL", "http://127.0.0.1:" + stubs.CallbackPort } });

            Assert.Equal("", run.Output());
            string body;
            // Waits up to 10 seconds for the posted body.
            Assert.True(stubs.Callback.Bodies.TryTake(out body, 10000));
            var callback = JObject.Parse(body);
            Assert.Equal("token-1", (string)callback["Token"]);
            Assert.Equal("corr-9", (string)callback["Payload"]["CorrelationId"]);
            // Data carries JSON as a string, so it is parsed a second time.
            var data = JObject.Parse((string)callback["Payload"]["Data"]);
            Assert.Equal("MERCHANDISE_RETURN", (string)data["transactionType"]);
            Assert.Equal("EUR", (string)data["currency"]);
        }

        [Fact]
        public void ReversalOnBTakesTheApprovalCode()
        {
            // A real purchase supplies the approval code that the reversal then quotes.
            var purchase = WorkerRun.Run("misalio://pay?amount=70&currency=CZK&cbid=ekonom", stubs.Settings("B"));

            var result = WorkerRun.Run("misalio://reversal?approvalCode=" + Data(purchase, "approvalCode") + "&cbid=ekonom", stubs.Settings("B"));

            AssertOk(result);
            Assert.Equal("REVERSAL", Data(result, "transactionType"));
            // The reversal URL has no amount, yet 70 is expected: the amount of the purchase it
            // reverses.
            Assert.Equal("70", Data(result, "amount"));
        }

        [Fact]
        public void ReversalOnGpeWithoutAmountFails()
        {
            // Unlike the B reversal, this URL has a currency but no amount, and GPE must refuse
            // it.
            var result = WorkerRun.Run("misalio://reversal?approvalCode=000001&currency=CZK&cbid=ekonom", stubs.Settings("GPE"));

            AssertFailed(result, "vyžaduje částku a měnu");
        }

        [Fact]
        public void CloseTotalClosesTheDay()
        {
            var result = WorkerRun.Run("misalio://closetotal?cbid=ekonom", stubs.Settings("GPE"));

            AssertOk(result);
            Assert.Equal("CLOSE_TOTALS", Data(result, "transactionType"));
        }

        [Theory]
        [InlineData("GPE", "true", "TMS_CONNECT")]
        [InlineData("B", "true", "TMS_CALL")]
        [InlineData("B", "false", "HANDSHAKE")]
        public void TestTerminalRunsMaintenanceOrHandshake(string protocol, string maintenance, string expected)
        {
            // GPE with maintenance is expected to give TMS_CONNECT, B with maintenance TMS_CALL,
            // and B without it HANDSHAKE.
            var result = WorkerRun.Run("misalio://testterminal?maintenance=" + maintenance + "&cbid=ekonom", stubs.Settings(protocol));

            AssertOk(result);
            Assert.Equal(expected, Data(result, "transactionType"));
        }

        [Fact]
        public void PrintSendsTheDocumentToThePrinter()
        {
            // A fresh spool folder for each run, passed through MISALIO_LP_SPOOL, so exactly one
            // file is expected under the printer name.
            string spool = Path.Combine(TestConfigFolder.Path, "spool-" + Guid.NewGuid().ToString("N"));

            var result = WorkerRun.Run("misalio://print?url=" + stubs.DocumentUrl + "receipt.txt&cbid=ekonom", stubs.Settings("GPE"),
                new Dictionary<string, string> { { "MISALIO_LP_SPOOL", spool } });

            AssertOk(result);
            Assert.Equal("request id is Pokladna-1 (1 file(s))", Data(result, "output"));
            // Single throws unless the Pokladna folder holds exactly one file, whose text must
            // equal the served document.
            Assert.Equal(WorkerFixture.DOCUMENT, File.ReadAllText(Directory.GetFiles(Path.Combine(spool, "Pokladna")).Single()));
        }

        [Fact]
        public void SecondWorkerAnswersThatOneIsRunning()
        {
            // A listener that accepts but never replies keeps the first Worker busy on its
            // terminal connection.
            var silentTerminal = new TcpListener(IPAddress.Loopback, 0);
            silentTerminal.Start();
            var first = new WorkerRun("misalio://testterminal?maintenance=false&cbid=ekonom", stubs.Settings("GPE", ((IPEndPoint)silentTerminal.LocalEndpoint).Port));
            // AcceptTcpClient returns only after the first Worker has connected, so the second one
            // starts while the first is still running.
            using (silentTerminal.AcceptTcpClient())
            {
                var second = WorkerRun.Run("misalio://check?cbid=ekonom", stubs.Settings("GPE"));

                AssertFailed(second, "již beží");
            }
            // Disposing the accepted client and stopping the listener ends the connection, after
            // which the first Worker must fail with a connection error.
            silentTerminal.Stop();
            AssertFailed(first.Result(), "chyba spojení");
        }

        [Theory]
        [InlineData("misalio://refill?cbid=ekonom", "GPE", "unsupported operation refill")]
        [InlineData("misalio://pay?amount=5&currency=XYZ&cbid=ekonom", "GPE", "Neznámá měna: XYZ")]
        [InlineData("misalio://pay?amount=5&currency=%3CXYZ%3E&cbid=ekonom", "GPE", "Neznámá měna: <XYZ>")]
        [InlineData("misalio://pay?amount=5&currency=CZK&cbid=ekonom", null, "Neznámý protokol terminálu")]
        [InlineData("misalio://check?cbid=ekonom", null, "Neznámý protokol terminálu")]
        public void WrongRequestOrSettingsFailWithAMessage(string url, string protocol, string error)
        {
            var result = WorkerRun.Run(url, stubs.Settings(protocol));

            AssertFailed(result, error);
        }
    }
}
