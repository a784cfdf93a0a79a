/*
 * These tests run GpeClient against a local GpeTerminalStub over TCP and check the transaction
 * type, amount, currency and response code of each command. Run connects to the stub by default,
 * or to an explicit port so that a test can aim at a closed one. Unlike the B protocol client, a
 * connection failure here comes back as a failed result rather than an exception. Each failing
 * assertion shows the result's error text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using log4net;
using log4net.Repository.Hierarchy;
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.GPE;
using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Terminal;
using MisaLio.Stubs;
using Xunit;

namespace MisaLio.Tests
{
    public class GpeClientTests : IDisposable
    {
        private readonly GpeTerminalStub terminal = new GpeTerminalStub(0, 300m);

        public GpeClientTests()
        {
            terminal.Start();
        }

        public void Dispose()
        {
            terminal.Dispose();
        }

        /// <summary>
        /// A port of 0 means the stub's own port. Any other value is used as given, which lets the
        /// closed-port test aim elsewhere.
        /// </summary>
        private GpeTransactionResult Run(Func<GpeClient, GpeTransactionResult> command, int port = 0)
        {
            using (var client = new GpeClient("127.0.0.1", port == 0 ? terminal.Port : port))
            {
                return command(client);
            }
        }

        [Fact]
        public void PurchaseEchoesTheAmountWithANewApproval()
        {
            var result = Run(client => client.Purchase(100.5m, Currency.CZK, "F2024001"));

            // Passing the error text as the assertion message makes a failure show why the command
            // failed.
            Assert.True(result.Success, result.Error?.ToString());
            Assert.Equal(GpeConstants.Transaction.NORMAL_PURCHASE, result.Response.TransactionType);
            Assert.Equal((short)0, result.Response.ResponseCode);
            Assert.Equal(100.5m, result.Response.Amount);
            Assert.Equal(Currency.CZK, result.Response.CurrencyCode);
            Assert.Equal("F2024001", result.Response.InvoiceNumber);
            Assert.Equal(GpeTerminalStub.TERMINAL_ID, result.Response.Header.TerminalId);
            Assert.NotNull(result.Response.ApprovalCode);
            Assert.NotNull(result.Response.TransactionId);
        }

        [Fact]
        public void RefundEchoesTheAmount()
        {
            var result = Run(client => client.Refund(40m, Currency.EUR, "D1"));

            Assert.True(result.Success, result.Error?.ToString());
            Assert.Equal(GpeConstants.Transaction.MERCHANDISE_RETURN, result.Response.TransactionType);
            Assert.Equal(40m, result.Response.Amount);
            Assert.Equal(Currency.EUR, result.Response.CurrencyCode);
        }

        [Fact]
        public void ReversalEchoesTheAmount()
        {
            // A GPE reversal passes its own amount and currency along with the approval code, and
            // the stub echoes that amount back.
            var result = Run(client => client.Reversal("000001", 25m, Currency.HUF));

            Assert.True(result.Success, result.Error?.ToString());
            Assert.Equal(GpeConstants.Transaction.REVERSAL, result.Response.TransactionType);
            Assert.Equal(25m, result.Response.Amount);
        }

        /// <summary>
        /// Each row holds a command and the transaction type expected back. The test also requires
        /// response code 0 for every row.
        /// </summary>
        public static IEnumerable<object[]> SimpleCommands()
        {
            yield return new object[] { (Func<GpeClient, GpeTransactionResult>)(c => c.CloseTotals()), GpeConstants.Transaction.CLOSE_TOTALS };
            yield return new object[] { (Func<GpeClient, GpeTransactionResult>)(c => c.SubTotals()), GpeConstants.Transaction.SUB_TOTALS };
            yield return new object[] { (Func<GpeClient, GpeTransactionResult>)(c => c.Handshake()), GpeConstants.Transaction.HANDSHAKE };
            yield return new object[] { (Func<GpeClient, GpeTransactionResult>)(c => c.TMSConnect()), GpeConstants.Transaction.TMS_CONNECT };
        }

        [Theory]
        [MemberData(nameof(SimpleCommands))]
        public void CommandWithoutArgumentsSucceeds(Func<GpeClient, GpeTransactionResult> command, GpeConstants.Transaction expected)
        {
            var result = Run(command);

            Assert.True(result.Success, result.Error?.ToString());
            Assert.Equal(expected, result.Response.TransactionType);
            Assert.Equal((short)0, result.Response.ResponseCode);
        }

        [Fact]
        public void PurchaseOverTheCardLimitIsReversedAndFails()
        {
            // 500 is above the 300 the stub was built with. The exact Czech text of the reversed
            // partial approval is part of the assertion.
            var result = Run(client => client.Purchase(500m, Currency.CZK));

            Assert.False(result.Success);
            Assert.Equal(GpeTransactionException.TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_REVERSED, result.Error.ErrorCode);
            Assert.Equal("Nedostatečné prostředky na účtu. Transakce byla zrušena.", result.Error.Message);
        }

        [Fact]
        public void ClosedPortGivesAFailedResult()
        {
            // Binding to port 0 makes the system assign a free port. Reading that port and then
            // stopping the listener leaves a port with nothing listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            int appenders = ((Logger)LogManager.GetLogger(typeof(GpeTerminal)).Logger).Appenders.Count;
            // Neither the constructor nor Handshake throws here. The channel failure arrives as a
            // FAILED_CHANNEL result, and the logger's appender count must be unchanged afterwards.
            var result = Run(client => client.Handshake(), closedPort);

            Assert.False(result.Success);
            Assert.Equal(GpeTransactionException.TransactionErrorCode.FAILED_CHANNEL, result.Error.ErrorCode);
            Assert.Equal(appenders, ((Logger)LogManager.GetLogger(typeof(GpeTerminal)).Logger).Appenders.Count);
        }
    }
}
