/*
 * Runs request and response exchanges with the payment terminal over an IGpeChannel. Each public
 * command builds a transaction message and passes it to ExecuteCommand, which opens the channel,
 * sends the message, waits for the transaction response and closes the channel again. Sending
 * reads one reply within ACK_TIMEOUT and takes the terminal id from it; that id is then used for
 * error, confirmation and resent messages. Receiving reads past non-transaction messages, confirms
 * each transaction response and answers unparsable frames with an error message. Exceptions from
 * the exchange are returned inside a GpeCommandResult.
 */
using System;
using System.Threading;

using log4net;

using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Channel;
using MisaLio.Api.Core.Services.Terminal.GPE.Message;
using MisaLio.Api.Core.Services.Terminal.Common;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Terminal {

    public class GpeTerminal {

        /// <summary>
        /// Only labels the direction in log lines.
        /// </summary>
        private enum LogType {
            SEND,
            RECV
        }

        private IGpeChannel channel;
        private ILog logger;

        public GpeTerminal(IGpeChannel channel, ILog logger) {
            this.channel = channel;
            this.logger = logger;
        }

        public GpeCommandResult Handshake() {
            GpeMessage command = GpeMessage.CreateTransactionMessage().SetTransactionType(GpeConstants.Transaction.HANDSHAKE);
            return ExecuteCommand(command);
        }

        public GpeCommandResult TMSConnect() {
            GpeMessage command = GpeMessage.CreateTransactionMessage().SetTransactionType(GpeConstants.Transaction.TMS_CONNECT);
            return ExecuteCommand(command);
        }

        public GpeCommandResult CloseTotals() {
            GpeMessage command = GpeMessage.CreateTransactionMessage().SetTransactionType(GpeConstants.Transaction.CLOSE_TOTALS);
            return ExecuteCommand(command);
        }

        public GpeCommandResult SubTotals() {
            GpeMessage command = GpeMessage.CreateTransactionMessage().SetTransactionType(GpeConstants.Transaction.SUB_TOTALS);
            return ExecuteCommand(command);
        }

        /// <summary>
        /// invoiceNumber is passed on as given, including null.
        /// </summary>
        public GpeCommandResult NormalPurchase(decimal amount, Currency currency, string invoiceNumber = null) {
            GpeMessage command = GpeMessage.CreateTransactionMessage()
                .SetTransactionType(GpeConstants.Transaction.NORMAL_PURCHASE)
                .SetAmount(amount)
                .SetCurrency(currency)
                .SetInvoiceNumber(invoiceNumber);
            return ExecuteCommand(command);
        }

        public GpeCommandResult MerchandiseReturn(decimal amount, Currency currency, string invoiceNumber = null) {
            GpeMessage command = GpeMessage.CreateTransactionMessage()
                .SetTransactionType(GpeConstants.Transaction.MERCHANDISE_RETURN)
                .SetAmount(amount)
                .SetCurrency(currency)
                .SetInvoiceNumber(invoiceNumber);
            return ExecuteCommand(command);
        }

        public GpeCommandResult Reversal(string approvalCode, decimal amount, Currency currency) {
            GpeMessage command = GpeMessage.CreateTransactionMessage()
                .SetTransactionType(GpeConstants.Transaction.REVERSAL)
                .SetAmount(amount)
                .SetCurrency(currency)
                .SetApprovalCode(approvalCode);
            return ExecuteCommand(command);
        }

        /// <summary>
        /// Only a GpeCommandCodeException with ERR_ID_BUSY is retried, once, after 15 s. With the
        /// counter at 1, the first busy reply takes the retry and leaves 0; a second busy reply
        /// fails the test and returns the exception result. That means at most two full open, send
        /// and receive cycles.
        /// </summary>
        private GpeCommandResult ExecuteCommand(GpeMessage command) {
            int additionalRetryAttempts = 1;
            string terminalId = null;

            while (true) {
                try {
                    channel.Open();
                    Sent(command, ref terminalId);
                    GpeMessage response = Receive(terminalId);

                    return GpeCommandResult.CreateForResponse(response);
                } catch (Exception ex) {
                    Log(ex);
                    if (ex is GpeCommandCodeException && ((GpeCommandCodeException)ex).Code == GpeConstants.ERR_ID_BUSY) {
                        if (additionalRetryAttempts-- > 0) {
                            Thread.Sleep(15000);
                            continue;
                        }
                    }
                    return GpeCommandResult.CreateForException(ex);
                } finally {
                    // Runs as each attempt leaves the try, so on a busy retry the channel closes
                    // after the 15 s sleep and before the next Open.
                    channel.Close();
                }
            }
        }

        /// <summary>
        /// Allows one retry, for two cases. A parse failure waits 2 s, sends an error message and
        /// reads again without resending the command. A code error other than busy waits 2 s,
        /// stamps the terminal id into the command and resends it. Busy codes, channel errors and a
        /// second failure are rethrown to ExecuteCommand.
        /// </summary>
        private void Sent(GpeMessage command, ref string terminalId) {
            int retryAttempt = 1;
            GpeMessage confirmation;
            bool useForSent = true; // flag determin if data to device will be sent
            while (true) {
                if (useForSent) {
                    channel.Write(command.ToBytes());
                    Log(command, LogType.SEND);
                }
                try {
                    confirmation = GpeMessage.Parse(channel.Read(GpeConstants.ACK_TIMEOUT));
                    Log(confirmation, LogType.RECV);
                    // Set before the code check, so the resend and the later Receive use the id
                    // from the latest reply. After a parse failure it keeps its previous value,
                    // which is null if no reply has parsed yet.
                    terminalId = confirmation.Header.TerminalId;
                    // Replies that are not transactions skip the code check. Codes 0 to 10 pass,
                    // and a null code fails both comparisons and passes too.
                    if (confirmation.Type == GpeMessage.MessageType.Transaction && (confirmation.ResponseCode < 0 || confirmation.ResponseCode > 10)) {
                        throw new GpeCommandCodeException(confirmation);
                    }
                } catch (Exception ex) {
                    if (retryAttempt > 0) {
                        if (ex is GpeMessageParseException) {
                            Wait();
                            SentErrorMessage(terminalId, ex);
                            useForSent = false;
                            retryAttempt--;
                            Log(ex);
                            continue;
                        } else if (ex is GpeCommandCodeException && ((GpeCommandCodeException)ex).Code != GpeConstants.ERR_ID_BUSY) {
                            Wait();
                            command.SetTerminalId(terminalId);
                            useForSent = true;
                            retryAttempt--;
                            Log(ex);
                            continue;
                        }
                    }
                    throw;
                }
                break;
            }
        }

        /// <summary>
        /// Must only be called with a GpeMessageParseException because of the cast. A CRC failure
        /// sends ERR_ID_CRC_INVALID; any other parse error sends ERR_ID_MSG_FORMAT_INVALID.
        /// </summary>
        private void SentErrorMessage(string terminalId, Exception ex) {
            short errorCode = ((GpeMessageParseException)ex).Code == GpeMessageParseException.ErrorCode.CRC_INVALID ? GpeConstants.ERR_ID_CRC_INVALID : GpeConstants.ERR_ID_MSG_FORMAT_INVALID;
            GpeMessage errorMessage = GpeMessage.CreateErrorMessage(terminalId, errorCode);
            channel.Write(errorMessage.ToBytes());
            Log(errorMessage, LogType.SEND);
        }

        private void Wait(int time = 2000) {
            Thread.Sleep(time);
        }

        /// <summary>
        /// Loops until a transaction message arrives. Each non-transaction message, activity
        /// included, restores the normal timeout and the retry budget, so the loop goes on for as
        /// long as such messages keep coming and only a read error ends it.
        /// </summary>
        private GpeMessage Receive(string terminalId) {
            int retryAttempt = 1;
            GpeMessage response;
            int readingTimeout = GpeConstants.RECV_TIMEOUT;
            while (true) {
                try {
                    response = GpeMessage.Parse(channel.Read(readingTimeout));
                    Log(response, LogType.RECV);
                    if (response.Type == GpeMessage.MessageType.Transaction) {
                        // Confirmed before the code check, so a rejected response is still
                        // acknowledged to the terminal.
                        SentConfirmationMessage(terminalId);
                        if (response.ResponseCode < 0 || response.ResponseCode > 10) {
                            throw new GpeCommandCodeException(response);
                        }
                        break;
                    } else {
                        readingTimeout = GpeConstants.RECV_TIMEOUT;
                        // Activity message is sent only in the first response. All following responses should be in fact responses
                        retryAttempt = 1;
                        continue;
                    }
                } catch (Exception ex) {
                    if (retryAttempt > 0) {
                        if (ex is GpeMessageParseException) {
                            Wait();
                            SentErrorMessage(terminalId, ex);
                            // After the error message, the retransmitted frame is awaited with a
                            // 15000 ms read timeout instead of RECV_TIMEOUT.
                            readingTimeout = 15000;
                            retryAttempt--;
                            Log(ex);
                            continue;
                        }
                    }
                    throw;
                }
            }
            return response;
        }

        private void SentConfirmationMessage(string terminalId) {
            GpeMessage confirmation = GpeMessage.CreateConfirmationMessage(terminalId);
            channel.Write(confirmation.ToBytes());
            Log(confirmation, LogType.SEND);
        }

        private void Log(GpeMessage message, LogType type) {
            // The first line is the timestamp, the direction, the header length and the kind:
            // "activity", "confirmation" or the lower-cased transaction type. Then comes the
            // message object itself, followed by a blank line.
            logger.DebugFormat("[{3}] {0} len({1}) {2}\r\n", type.ToString().ToLower(), message.Header.Length, message.Type == GpeMessage.MessageType.Activity ? "activity" : message.Type == GpeMessage.MessageType.Confirmation ? "confirmation" : message.TransactionType.ToString().ToLower(), DateTime.Now.ToString("yyMMddHHmmss"));
            logger.Debug(message);
            logger.Debug("\r\n");
        }

        private void Log(Exception ex) {
            // Uses the exception's ToString, so GpeCommandCodeException appears only as its code.
            logger.DebugFormat("[{0}] {1}\r\n", DateTime.Now.ToString("yyMMddHHmmss"), ex.ToString());
            logger.Debug("\r\n");
        }
    }
}
