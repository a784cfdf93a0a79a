/*
 * Drives request/response exchanges with a payment terminal over a BIChannel. Each public command
 * builds a B-protocol request through CreateRequest, adds its transaction fields and hands it to
 * ExecuteCommand. ExecuteCommand sends it, waits for the matching transaction response while
 * handling activity messages, confirms the response if needed and turns the outcome into a
 * BCommandResult. Purchase, return and reversal commands set the Confirm flag, which makes
 * ExecuteCommand send an activity message back after the response. Every sent and received
 * message, and every caught exception, is logged at debug level.
 */
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Channel;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Extensions;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;
using log4net;
using System;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Terminal
{
    // This class handles the communication to the MONET terminal( at the moment is B parameters and N without fids and protocol)
    public class BTerminal
    {
        private BIChannel channel;
        private ILog logger;

        public BTerminal(BIChannel channel, ILog logger)
        {
            this.channel = channel;
            this.logger = logger;
        }

        public BCommandResult GetAppInfo(string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId)
                .SetTransactionType(BConstants.Transaction.GET_APP_INFO);
            return ExecuteCommand(request);
        }
        public BCommandResult Handshake(string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId)
                .SetTransactionType(BConstants.Transaction.HANDSHAKE);
            return ExecuteCommand(request);
        }
        public BCommandResult TMSCallB(string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId)
                .SetTransactionType(BConstants.Transaction.TMS_CALL);
            return ExecuteCommand(request);
        }
        public BCommandResult TMSCallN(string terminalId = null)
        {

            // CreateRequest sets protocol B, and this later call overrides it to N; without it the
            // request would be identical to TMSCallB.
            BMessage request = CreateRequest(terminalId)
                .SetProtocolId(ProtocolId.N)
                .SetTransactionType(BConstants.Transaction.TMS_CALL);
            return ExecuteCommand(request);
        }
        public BCommandResult CloseTotals(string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId)
                .SetTransactionType(BConstants.Transaction.CLOSE_TOTALS);
            return ExecuteCommand(request);
        }

        public BCommandResult GetLastTransaction(string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId)
                .SetTransactionType(BConstants.Transaction.GET_LAST_TRAN);
            return ExecuteCommand(request);
        }

        public BCommandResult Passivate(string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId)
                .SetTransactionType(BConstants.Transaction.PASSIVATE);
            return ExecuteCommand(request);
        }

        public BCommandResult NormalPurchase(decimal amount, Currency currency, string invoiceNumber = null, string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId, true)
                .SetTransactionType(BConstants.Transaction.NORMAL_PURCHASE)
                .SetAmount1(amount)
                .SetCurrency(currency)
                .SetInvoiceNumber2(invoiceNumber)
                .SetPartialApprovement(1);
            return ExecuteCommand(request);
        }

        public BCommandResult PurchaseWithCashback(decimal amount, decimal cash, Currency currency, string invoiceNumber = null, string terminalId = null)
        {
            // Amount1 carries the total including cash and Amount2 only the cash part: amount 50
            // and cash 20 give Amount1 70 and Amount2 20.
            BMessage request = CreateRequest(terminalId, true)
                .SetTransactionType(BConstants.Transaction.PURCHASE_WITH_CASHBACK)
                .SetAmount1(amount + cash)
                .SetAmount2(cash)
                .SetCurrency(currency)
                .SetInvoiceNumber2(invoiceNumber)
                .SetPartialApprovement(1);
            return ExecuteCommand(request);
        }

        public BCommandResult MerchandiseReturn(decimal amount, Currency currency, string invoiceNumber = null, string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId, true)
                .SetTransactionType(BConstants.Transaction.MERCHANDISE_RETURN)
                .SetAmount1(amount)
                .SetCurrency(currency)
                .SetInvoiceNumber2(invoiceNumber);
            return ExecuteCommand(request);
        }

        public BCommandResult Reversal(string approvalCode, string terminalId = null)
        {
            BMessage request = CreateRequest(terminalId, true)
                .SetTransactionType(BConstants.Transaction.REVERSAL)
                .SetApprovalCode(approvalCode);
            return ExecuteCommand(request);
        }

        /// <summary>
        /// The terminal id defaults to eight spaces so the header's fixed 8-character field keeps
        /// its width. requireConfirmation adds Flags.Confirm, which ExecuteCommand later checks to
        /// decide whether to acknowledge the response.
        /// </summary>
        private BMessage CreateRequest(string terminalId, bool requireConfirmation = false)
        {
            BMessage request = new BMessage()
                .SetProtocolId(ProtocolId.B)
                .SetMessageId(MessageId.TransactionRequest)
                .SetVersion(1)
                .SetTerminalId(terminalId ?? "".PadRight(8))
                .SetDate(DateTime.Now);
            if (requireConfirmation)
            {
                request.SetFlags(Flags.Confirm);
            }
            return request;
        }
        /// <summary>
        /// Any exception from sending, reading, parsing or the response-code check is logged and
        /// returned inside a BCommandResult rather than thrown to the caller.
        /// </summary>
        private BCommandResult ExecuteCommand(BMessage request)
        {
            try
            {
                Send(request);
                // The first wait uses ACK_TIMEOUT and gives up with null as soon as an activity
                // message arrives. The second wait then uses RECV_TIMEOUT and skips activity
                // messages until the matching transaction response shows up.
                BMessage response = Receive(request.TransactionType.Value, BConstants.ACK_TIMEOUT, true);
                if (response == null)
                    response = Receive(request.TransactionType.Value, BConstants.RECV_TIMEOUT, false);

                // The confirmation is sent after the response is received but before the response
                // code is checked, so it goes out even for codes that then raise
                // BCommandCodeException.
                if (ShouldConfirmResponse(request))
                {
                    Confirm(request.Header.TerminalId);
                }
                // Codes 0 through 10 inclusive count as a result; any other code becomes an
                // exception result through the catch below.
                if (response.ResponseCode < 0 || response.ResponseCode > 10)
                    throw new BCommandCodeException(response);
                return BCommandResult.CreateForResponse(response);
            }
            catch (Exception ex)
            {
                Log(ex);
                return BCommandResult.CreateForException(ex);
            }
        }
        /// <summary>
        /// Logging sits in finally so the request is recorded even when the channel write throws;
        /// the exception still propagates to ExecuteCommand.
        /// </summary>
        private void Send(BMessage request)
        {
            try
            {
                channel.Write(request.ToBytes());
            }
            finally
            {
                Log(request, LogType.SEND);
            }
        }
        /// <summary>
        /// Reads and parses one message per pass until a transaction response of the requested type
        /// arrives; responses for other transaction types are read and discarded.
        /// </summary>
        private BMessage Receive(BConstants.Transaction transactionType, int timeout, bool breakOnActivity)
        {
            BMessage response;
            do
            {
                response = BMessage.Parse(channel.Read(timeout));
                Log(response, LogType.RECV);
                if (IsReceivedConfirmationOrActivity(response))
                {
                    // In a do-while, continue jumps to the loop condition, which is false for an
                    // activity message, so reading simply goes on.
                    if (!breakOnActivity)
                        continue;
                    response = null;
                    break;
                }
            } while (!IsReceivedResponse(transactionType, response));
            return response;
        }

        private bool ShouldConfirmResponse(BMessage request)
        {
            return (request.Header.Flags & Flags.Confirm) == Flags.Confirm;
        }
        /// <summary>
        /// The acknowledgement is an activity message that sets no transaction fields and is sent
        /// under the same terminal id as the request.
        /// </summary>
        private void Confirm(string terminalId)
        {
            BMessage request = new BMessage()
                .SetProtocolId(ProtocolId.B)
                .SetVersion(1)
                .SetMessageId(MessageId.Activity)
                .SetTerminalId(terminalId)
                .SetDate(DateTime.Now);
            Send(request);
        }

        private bool IsReceivedConfirmationOrActivity(BMessage response)
        {
            return response.Header.MessageId == MessageId.Activity;
        }
        private bool IsReceivedResponse(BConstants.Transaction transactionType, BMessage response)
        {
            return response.Header.MessageId == MessageId.TrasnsactionResponse &&
                response.TransactionType == transactionType;
        }
        enum LogType
        {
            SEND,
            RECV,
        }

        private void Log(BMessage message, LogType type)
        {
            // Placeholder {3} puts the timestamp first. Activity messages are labelled by
            // direction instead of transaction type: "activity" when received and "confirmation"
            // when sent, since Confirm is the only code here that sends them.
            logger.DebugFormat("[{3}] {0} len({1}) {2}\r\n",
                type.ToString().ToLower(),
                message.Header.Length,
                message.Header.MessageId == MessageId.Activity ? (type == LogType.RECV ? "activity" : "confirmation") : message.TransactionType.ToString().ToLower(),
                DateTime.Now.ToString("yyMMddHHmmss"));
            logger.Debug(message);
            logger.Debug("\r\n");
        }
        private void Log(Exception ex)
        {
            logger.DebugFormat("[{0}] {1}\r\n", DateTime.Now.ToString("yyMMddHHmmss"), ex.ToString());
            logger.Debug("\r\n");
        }
    }
}
