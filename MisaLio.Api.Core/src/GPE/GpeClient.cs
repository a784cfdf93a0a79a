/*
 * Wraps a GpeTerminal over a TCP channel to one address and port, and turns each terminal command
 * result into a GpeTransactionResult. Every public transaction method catches all exceptions and
 * reports them as failed results, each carrying a GpeTransactionException. The constructor
 * attaches a rolling log file appender to a logger shared by type, and Dispose flushes and
 * detaches it, so each client should be disposed once its work ends. A purchase answered with
 * response code 10 is reversed after a short pause and then reported as a failure with one of two
 * partial-approval codes.
 */
using System;
using System.IO;
using System.Threading;

using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using log4net.Layout;

using MisaLio.Api.Core.Services.Terminal.GPE.Channel;
using MisaLio.Api.Core.Services.Terminal.GPE.Channel.Implementation;
using MisaLio.Api.Core.Services.Terminal.GPE.Terminal;
using MisaLio.Api.Core.Services.Terminal.GPE.Message;
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.GPE.Common;

namespace MisaLio.Api.Core.Services.Terminal.GPE {

    public class GpeClient : IDisposable {

        /// <summary>
        /// Obtained for the GpeTerminal type and passed to both the channel and the terminal, so
        /// all their output goes to the same file.
        /// </summary>
        private readonly ILog logger;
        private readonly RollingFileAppender logAppender;
        private readonly IGpeChannel channel;
        private readonly GpeTerminal terminal;

        /// <summary>
        /// Every client writes to this one file under the roaming application data folder, whatever
        /// address it talks to.
        /// </summary>
        private static readonly string LOG_FILE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MisaLio", "terminal-gpe-log.txt");



        /// <summary>
        /// No connection is made here; the channel is opened and closed per command inside
        /// GpeTerminal. Setting the level to Debug changes the shared logger for every user of it,
        /// not only this client.
        /// </summary>
        public GpeClient(string remoteAddress, int remotePort) {
            // The logger is shared by type, so each client adds its own appender here and removes
            // it again in Dispose.
            logger = LogManager.GetLogger(typeof(GpeTerminal));
            logAppender = GetLogAppender();
            ((Logger)logger.Logger).AddAppender(logAppender);
            ((Logger)logger.Logger).Level = log4net.Core.Level.Debug;
            // Separator marking the start of this client's section in the shared file; Dispose
            // writes the closing one.
            logger.Debug("====================\r\n");

            channel = new GpeTcpChannel(new GpeChannelConfiguration()
            {
                RemoteAddress = remoteAddress,
                RemotePort = remotePort
            }, logger);

            terminal = new GpeTerminal(channel, logger);
        }

        /// <summary>
        /// The "%message" layout writes only the message text, with no timestamp or line break,
        /// which is why every log call here and in GpeTerminal adds its own "\r\n" and timestamp.
        /// ActivateOptions must run after the properties are set for log4net to apply them. The
        /// file rolls by size at 10MB, keeping at most 5 backups while the current file keeps its
        /// configured name.
        /// </summary>
        private RollingFileAppender GetLogAppender()
        {
            PatternLayout layout = new PatternLayout();
            layout.ConversionPattern = "%message";
            layout.ActivateOptions();

            RollingFileAppender appender = new RollingFileAppender();
            appender.AppendToFile = true;
            appender.File = LOG_FILE_PATH;
            appender.Layout = layout;
            appender.MaxSizeRollBackups = 5;
            appender.MaximumFileSize = "10MB";
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            appender.StaticLogFileName = true;
            appender.ActivateOptions();

            return appender;
        }

        /// <summary>
        /// Sends a normal purchase and returns its response, unless the terminal answers with code
        /// 10; in that case the result is always a failure.
        /// </summary>
        public GpeTransactionResult Purchase(decimal amount, Currency currency, string invoiceNumber = null) {
            logger.Debug("Begin Purchase\r\n\r\n");
            try {
                GpeMessage transactionResult = GetPurchaseTransaction(amount, currency, invoiceNumber);

                // ReversalPartialApprovement never returns normally, so this branch always ends in
                // the catch below. Example: 500 is requested and the response carries code 10 with
                // Amount 320. A reversal of 500 is sent with the response's approval code. If it
                // succeeds the result is FAILED_PARTIAL_APPROVEMENT_REVERSED; otherwise it is
                // FAILED_PARTIAL_APPROVEMENT_UNREVERSED, whose message shows 320 and the remaining
                // 180.
                if (transactionResult.ResponseCode == 10) {
                    ReversalPartialApprovement(transactionResult.ApprovalCode, amount, currency, transactionResult.Amount);
                }

                return GpeTransactionResult.Ok(transactionResult);
            } catch (Exception ex) {
                // A GpeTransactionException keeps its own code; any other exception is wrapped,
                // and the wrapper derives its code from the wrapped exception's type.
                return GpeTransactionResult.Failed(ex is GpeTransactionException ? ex as GpeTransactionException : new GpeTransactionException(ex));
            } finally {
                logger.Debug("End Purchase\r\n");
            }
        }

        public GpeTransactionResult Refund(decimal amount, Currency currency, string invoiceNumber = null) {
            logger.Debug("Begin Refund\r\n\r\n");
            try {
                GpeMessage transactionResult = GetMerchandiseRefundTransaction(amount, currency, invoiceNumber);
                return GpeTransactionResult.Ok(transactionResult);
            } catch (Exception ex) {
                return GpeTransactionResult.Failed(ex is GpeTransactionException ? ex as GpeTransactionException : new GpeTransactionException(ex));
            } finally {
                logger.Debug("End Refund\r\n");
            }
        }

        /// <summary>
        /// Also called from the partial-approval path, so its Begin and End lines then appear
        /// nested inside those of Purchase.
        /// </summary>
        public GpeTransactionResult Reversal(string approvalCode, decimal amount, Currency currency) {
            logger.Debug("Begin Reversal\r\n\r\n");
            try {
                GpeMessage transactionResult = GetReversalTransaction(approvalCode, amount, currency);
                return GpeTransactionResult.Ok(transactionResult);
            } catch (Exception ex) {
                return GpeTransactionResult.Failed(ex is GpeTransactionException ? ex as GpeTransactionException : new GpeTransactionException(ex));
            } finally {
                logger.Debug("End Reversal\r\n");
            }
        }

        /// <summary>
        /// The four simple commands share ExecuteSimpleTransaction; the string only labels the log
        /// lines.
        /// </summary>
        public GpeTransactionResult CloseTotals() {
            return ExecuteSimpleTransaction(() => terminal.CloseTotals(), "CloseTotals\r\n");
        }

        public GpeTransactionResult SubTotals() {
            return ExecuteSimpleTransaction(() => terminal.SubTotals(), "SubTotals\r\n");
        }

        public GpeTransactionResult Handshake() {
            return ExecuteSimpleTransaction(() => terminal.Handshake(), "Handshake\r\n");
        }

        public GpeTransactionResult TMSConnect() {
            return ExecuteSimpleTransaction(() => terminal.TMSConnect(), "TMSConnect\r\n");
        }

        /// <summary>
        /// OK returns the response; every other state, including any not listed, rethrows the
        /// exception stored in the command result, so the caller's catch converts it.
        /// </summary>
        private GpeMessage GetPurchaseTransaction(decimal amount, Currency currency, string invoiceNumber) {
            GpeCommandResult purchaseResult = terminal.NormalPurchase(amount, currency, invoiceNumber);

            switch (purchaseResult.State) {
                case GpeCommandResult.GpeCommandResultState.OK: return purchaseResult.Response;
                case GpeCommandResult.GpeCommandResultState.FAILED_CODE:
                case GpeCommandResult.GpeCommandResultState.FAILED_TIMEOUT:
                case GpeCommandResult.GpeCommandResultState.FAILED_ERROR:
                default: throw purchaseResult.Exception;
            }
        }

        /// <summary>
        /// Waits 2 s before reversing. Reversal catches its own errors, so the only exceptions
        /// raised here come from the two throws below. partialAmount is the response's Amount; if
        /// it is null, building the UNREVERSED message throws InvalidOperationException, which
        /// Purchase then reports as FAILED_UNHANDLED_EXCEPTION.
        /// </summary>
        private void ReversalPartialApprovement(string approvalCode, decimal amount, Currency currency, decimal? partialAmount) {
            Thread.Sleep(2000);

            GpeTransactionResult reversalResult = Reversal(approvalCode, amount, currency);
            if (reversalResult.Success) {
                throw GpeTransactionException.CreateTransactionExceptionWithCode(GpeTransactionException.TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_REVERSED);
            } else {
                throw GpeTransactionException.CreateTransactionExceptionWithCode(GpeTransactionException.TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_UNREVERSED, amount, partialAmount);
            }
        }

        /// <summary>
        /// Same state handling as GetPurchaseTransaction, for a merchandise return.
        /// </summary>
        private GpeMessage GetMerchandiseRefundTransaction(decimal amount, Currency currency, string invoiceNumber) {
            GpeCommandResult purchaseResult = terminal.MerchandiseReturn(amount, currency, invoiceNumber);

            switch (purchaseResult.State) {
                case GpeCommandResult.GpeCommandResultState.OK: return purchaseResult.Response;
                case GpeCommandResult.GpeCommandResultState.FAILED_CODE:
                case GpeCommandResult.GpeCommandResultState.FAILED_TIMEOUT:
                case GpeCommandResult.GpeCommandResultState.FAILED_ERROR:
                default: throw purchaseResult.Exception;
            }
        }

        /// <summary>
        /// Same state handling, for a reversal identified by approval code, amount and currency.
        /// </summary>
        private GpeMessage GetReversalTransaction(string approvalCode, decimal amount, Currency currency) {
            GpeCommandResult purchaseResult = terminal.Reversal(approvalCode, amount, currency);

            switch (purchaseResult.State) {
                case GpeCommandResult.GpeCommandResultState.OK: return purchaseResult.Response;
                case GpeCommandResult.GpeCommandResultState.FAILED_CODE:
                case GpeCommandResult.GpeCommandResultState.FAILED_TIMEOUT:
                case GpeCommandResult.GpeCommandResultState.FAILED_ERROR:
                default: throw purchaseResult.Exception;
            }
        }

        /// <summary>
        /// Shared body for the commands that take no arguments: it runs the command, unwraps OK,
        /// and otherwise throws and converts exactly as Purchase does.
        /// </summary>
        private GpeTransactionResult ExecuteSimpleTransaction(Func<GpeCommandResult> commandHandler, string loggingName) {
            logger.DebugFormat("Begin {0}\r\n", loggingName);
            try {
                GpeCommandResult purchaseResult = commandHandler.Invoke();
                GpeMessage transactionResult;

                switch (purchaseResult.State) {
                    case GpeCommandResult.GpeCommandResultState.OK: transactionResult = purchaseResult.Response;
                        break;
                    case GpeCommandResult.GpeCommandResultState.FAILED_CODE:
                    case GpeCommandResult.GpeCommandResultState.FAILED_TIMEOUT:
                    case GpeCommandResult.GpeCommandResultState.FAILED_ERROR:
                    default: throw purchaseResult.Exception;
                }

                return GpeTransactionResult.Ok(transactionResult);
            } catch (Exception ex) {
                return GpeTransactionResult.Failed(ex is GpeTransactionException ? ex as GpeTransactionException : new GpeTransactionException(ex));
            } finally {
                logger.DebugFormat("End {0}", loggingName);
            }
        }

        /// <summary>
        /// Writes the closing separator and flushes the file appenders so the session is on disk
        /// before the client goes away, then removes and closes this client's appender.
        /// </summary>
        public void Dispose()
        {
            // Written before the flush so the closing separator reaches the disk with the rest of
            // the session.
            logger.Debug("====================\r\n\r\n");
            FlushLogger();
            ((Logger)logger.Logger).RemoveAppender(logAppender);
            logAppender.Close();
        }

        private void FlushLogger()
        {
            // Flushes every RollingFileAppender attached to the shared logger, including those
            // added by other clients that are still alive, not only this client's.
            foreach (IAppender appender in ((Logger)logger.Logger).Appenders)
            {
                RollingFileAppender rollingFileAppender = appender as RollingFileAppender;
                if (rollingFileAppender != null)
                {
                    rollingFileAppender.Flush(0);
                }
            }
        }
    }
}
