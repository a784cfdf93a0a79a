/*
 * These xUnit tests drive BClient against local terminal stubs over TCP and check each command's
 * transaction type, amounts, currency and header fields in the parsed response. BTerminalStub
 * serves most tests. UnreversibleTerminal is a nested stub that grants only part of a cashback and
 * then drops the connection when asked for a reversal, which leaves that partial payment in place.
 * Run wraps the connect, command and dispose sequence. LogAppenders counts the appenders on
 * BTerminal's log4net logger, so a test can compare the count before and after to show that a
 * client removes any appender it adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using log4net.Repository.Hierarchy;
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.MONET;
using MisaLio.Api.Core.Services.Terminal.MONET.Channel;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;
using MisaLio.Api.Core.Services.Terminal.MONET.Terminal;
using MisaLio.Stubs;
using Xunit;

namespace MisaLio.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor starts a fresh stub and
    /// Dispose stops it after that test; no stub state carries from one test to the next.
    /// </summary>
    public class BClientTests : IDisposable
    {
        /// <summary>
        /// Tests always connect to terminal.Port read after Start, never to a fixed number. The 300
        /// sits between the 100.5 purchase that succeeds and the 500 purchase that fails.
        /// </summary>
        private readonly BTerminalStub terminal = new BTerminalStub(0, 300m);

        public BClientTests()
        {
            terminal.Start();
        }

        public void Dispose()
        {
            terminal.Dispose();
        }

        /// <summary>
        /// Opens one client to the stub, runs a single command on it and disposes the client
        /// through the using block even if the command throws, then returns the command's result.
        /// </summary>
        private BTransactionResult Run(Func<BClient, BTransactionResult> command)
        {
            using (var client = new BClient("127.0.0.1", terminal.Port))
            {
                return command(client);
            }
        }

        [Fact]
        public void PurchaseEchoesTheAmountWithANewApproval()
        {
            var result = Run(client => client.Purchase(100.5m, Currency.CZK, "F2024001"));

            Assert.True(result.Success);
            Assert.Equal(BConstants.Transaction.NORMAL_PURCHASE, result.Response.TransactionType);
            Assert.Equal((short)0, result.Response.ResponseCode);
            Assert.Equal(100.5m, result.Response.Amount1);
            Assert.Equal(Currency.CZK, result.Response.CurrencyCode);
            Assert.Equal("F2024001", result.Response.InvoiceNumber2);
            Assert.Equal(BTerminalStub.TERMINAL_ID, result.Response.Header.TerminalId);
            Assert.NotNull(result.Response.ApprovalCode);
            Assert.NotNull(result.Response.SequenceId);
            Assert.NotNull(result.Response.CardBrand);
            Assert.NotNull(result.Response.PAN);
        }

        [Fact]
        public void CashbackChargesGoodsAndCash()
        {
            // The first argument is goods and the second is cash: 100 and 20 come back as a single
            // Amount1 of 120.
            var result = Run(client => client.Cashback(100m, 20m, Currency.CZK, "F1"));

            Assert.True(result.Success);
            Assert.Equal(BConstants.Transaction.PURCHASE_WITH_CASHBACK, result.Response.TransactionType);
            Assert.Equal(120m, result.Response.Amount1);
        }

        [Fact]
        public void RefundEchoesTheAmount()
        {
            var result = Run(client => client.Refund(40m, Currency.EUR));

            Assert.True(result.Success);
            Assert.Equal(BConstants.Transaction.MERCHANDISE_RETURN, result.Response.TransactionType);
            Assert.Equal(40m, result.Response.Amount1);
            Assert.Equal(Currency.EUR, result.Response.CurrencyCode);
        }

        [Fact]
        public void ReversalOfAPurchaseTakesItsAmount()
        {
            // Both calls share one connection. The reversal passes only the approval code, so the
            // expected 70 must come from the terminal matching that code to the earlier purchase.
            using (var client = new BClient("127.0.0.1", terminal.Port))
            {
                var purchase = client.Purchase(70m, Currency.CZK);
                var result = client.Reversal(purchase.Response.ApprovalCode);

                Assert.True(result.Success);
                Assert.Equal(BConstants.Transaction.REVERSAL, result.Response.TransactionType);
                Assert.Equal(70m, result.Response.Amount1);
            }
        }

        /// <summary>
        /// Each row holds a command, the transaction type it should produce and the protocol id
        /// expected in the response header. TMSCallB and TMSCallN both produce TMS_CALL and differ
        /// only in that protocol id, which is why the third column exists.
        /// </summary>
        public static IEnumerable<object[]> SimpleCommands()
        {
            yield return new object[] { (Func<BClient, BTransactionResult>)(c => c.CloseTotals()), BConstants.Transaction.CLOSE_TOTALS, ProtocolId.B };
            yield return new object[] { (Func<BClient, BTransactionResult>)(c => c.Handshake()), BConstants.Transaction.HANDSHAKE, ProtocolId.B };
            yield return new object[] { (Func<BClient, BTransactionResult>)(c => c.TMSCallB()), BConstants.Transaction.TMS_CALL, ProtocolId.B };
            yield return new object[] { (Func<BClient, BTransactionResult>)(c => c.TMSCallN()), BConstants.Transaction.TMS_CALL, ProtocolId.N };
        }

        [Theory]
        [MemberData(nameof(SimpleCommands))]
        public void CommandWithoutArgumentsSucceeds(Func<BClient, BTransactionResult> command, BConstants.Transaction expected, ProtocolId protocol)
        {
            var result = Run(command);

            Assert.True(result.Success);
            Assert.Equal(expected, result.Response.TransactionType);
            Assert.Equal(protocol, result.Response.Header.ProtocolId);
        }

        [Fact]
        public void PurchaseOverTheCardLimitIsReversedAndFails()
        {
            // A 500 purchase exceeds the 300 the stub was built with. The client reports the
            // reversed partial approval as a failed result carrying an error code, not as an
            // exception.
            var result = Run(client => client.Purchase(500m, Currency.CZK, "F2"));

            Assert.False(result.Success);
            Assert.Equal(BTransactionException.TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_REVERSED, result.Error.ErrorCode);
        }

        /// <summary>
        /// Approves every request only partially, for 300, and drops the connection at a reversal.
        /// </summary>
        private class UnreversibleTerminal : TerminalStub
        {
            public UnreversibleTerminal() : base(0, null)
            {
            }

            protected override void Serve(Stream stream)
            {
                byte[] frame;
                // When ReadFrame returns null the loop stops and Serve returns.
                while ((frame = ReadFrame(stream)) != null)
                {
                    var request = BMessage.Parse(frame);
                    // Activity frames get no answer at all.
                    if (request.Header.MessageId == MessageId.Activity)
                    {
                        continue;
                    }
                    if (request.TransactionType == BConstants.Transaction.REVERSAL)
                    {
                        return;
                    }
                    // Whatever amount is requested, the answer always approves 300 with response
                    // code 10 for the same transaction type.
                    WriteFrame(stream, new BMessage()
                        .SetProtocolId(ProtocolId.B)
                        .SetMessageId(MessageId.TrasnsactionResponse)
                        .SetVersion(1)
                        .SetTerminalId("TERM0001")
                        .SetDate(DateTime.Now)
                        .SetTransactionType(request.TransactionType.Value)
                        .SetAmount1(300m)
                        .SetApprovalCode("000001")
                        .SetResponseCode(10)
                        .ToBytes());
                }
            }
        }

        /// <summary>
        /// Worked case: 400 goods plus 100 cash is 500 requested and 300 is approved. The reversal
        /// attempt ends the connection, so 500 less 300 leaves 200 for the customer to pay, and the
        /// error message states that figure.
        /// </summary>
        [Fact]
        public void UnreversedCashbackLeavesGoodsAndCashLessTheApprovalToPay()
        {
            using (var unreversible = new UnreversibleTerminal())
            {
                unreversible.Start();
                BTransactionResult result;
                using (var client = new BClient("127.0.0.1", unreversible.Port))
                {
                    result = client.Cashback(400m, 100m, Currency.CZK);
                }

                Assert.Equal(BTransactionException.TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_UNREVERSED, result.Error.ErrorCode);
                Assert.Contains("Částku 200 Kč doplatit", result.Error.Message);
            }
        }

        /// <summary>
        /// Casts to the Hierarchy Logger to reach its appender collection, which the ILog wrapper
        /// does not expose.
        /// </summary>
        private static int LogAppenders()
        {
            return ((Logger)LogManager.GetLogger(typeof(BTerminal)).Logger).Appenders.Count;
        }

        [Fact]
        public void DisposedClientLeavesNoLogAppender()
        {
            // The count is read before the client exists, so an appender that a client adds and
            // fails to remove on dispose would raise the second count.
            int appenders = LogAppenders();

            Run(client => client.Handshake());

            Assert.Equal(appenders, LogAppenders());
        }

        [Fact]
        public void ClosedPortThrowsAChannelErrorAndLeavesNoLogAppender()
        {
            int appenders = LogAppenders();

            // The constructor itself throws BChannelException when nothing accepts the connection,
            // which shows that the constructor opens the connection. The appender count is checked
            // even after this failed construction.
            Assert.Throws<BChannelException>(() => new BClient("127.0.0.1", WorkerFixture.FreePort()));
            Assert.Equal(appenders, LogAppenders());
        }
    }
}
