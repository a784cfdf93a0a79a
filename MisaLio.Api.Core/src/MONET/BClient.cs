/*
 * Wraps a payment terminal reached over TCP behind methods that each return a BTransactionResult
 * instead of throwing. Construction attaches a rolling file appender to a logger shared by all
 * clients, opens the channel, and only then builds the BTerminal that every operation uses. Each
 * purchase, cashback or refund fetches the terminal id and runs the command. It then asks the
 * terminal for its last transaction and requires that to match the reply. A purchase or cashback
 * that times out is recovered by passivating the terminal and adopting its last transaction. Any
 * failure becomes a BTransactionException carried in the result, and Dispose closes the channel
 * and detaches the appender.
 */
using System;
using MisaLio.Api.Core.Services.Terminal.MONET.Channel;
using MisaLio.Api.Core.Services.Terminal.MONET.Channel.Implementation;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;
using MisaLio.Api.Core.Services.Terminal.MONET.Terminal;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using MisaLio.Api.Core.Services.Terminal.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET
{
	public class BClient : IDisposable
	{

		/// <summary>
		/// Resolves under the current user's application-data folder, so all clients run by one
		/// user append to the same file.
		/// </summary>
		private static String LOG_FILE_PATH = System.IO.Path.Combine(
			System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
			"MisaLio", "terminal-b-log.txt");

		private readonly log4net.ILog logger;
		private readonly RollingFileAppender logAppender;

		private readonly BIChannel channel;
		private readonly BTerminal terminal;

		public BClient(String remoteAddress, int remotePort)
		{
			// The logger is keyed on BTerminal and shared by every BClient, so each client adds
			// its own file appender here and removes it again in Dispose.
			logger = LogManager.GetLogger(typeof (BTerminal));

			// The appender is attached before the channel is built, so the channel's own logging,
			// which receives this same logger, already reaches the file.
			logAppender = GetLogAppender();
			((Logger)logger.Logger).AddAppender(logAppender);
			((Logger)logger.Logger).Level = log4net.Core.Level.Debug;

            // Separator marking the start of a client session; Dispose writes the matching closing
            // separator.
            logger.Debug("====================\r\n");

			channel = new BTcpChannel(new BChannelConfiguration()
			{
				RemoteAddress = remoteAddress,
				RemotePort = remotePort
			}, logger);

			try
			{
				channel.Open();
			}
			catch (Exception)
			{
				// No caller can dispose a client whose constructor failed.
				Dispose();
				throw;
			}

			// Created only after Open succeeds, so a client that finishes construction holds a
			// terminal bound to a channel that opened.
			terminal = new BTerminal(channel, logger);
		}

		private RollingFileAppender GetLogAppender()
		{
			var layout = new PatternLayout();
			// Only the message text is written, with no timestamp or level, so every log call
			// supplies its own line breaks and LogBegin and LogEnd add their own timestamp.
			layout.ConversionPattern = "%message";
			layout.ActivateOptions();

			RollingFileAppender loggerAppender = new RollingFileAppender();
			loggerAppender.AppendToFile = true;
			loggerAppender.File = LOG_FILE_PATH;
			loggerAppender.Layout = layout;
			// Rolls by size: once the active file reaches 10MB it becomes a backup and a new file
			// starts, keeping at most five backups, while StaticLogFileName keeps the active file
			// at LOG_FILE_PATH.
			loggerAppender.MaxSizeRollBackups = 5;
			loggerAppender.MaximumFileSize = "10MB";
			loggerAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
			loggerAppender.StaticLogFileName = true;
			// log4net applies the properties set above only when ActivateOptions runs.
			loggerAppender.ActivateOptions();

			return loggerAppender;
		}

		public BTransactionResult Purchase(Decimal amount, Currency currency, String invoiceNumber = null)
		{
			LogBegin("Purchase");

			try
			{
				// The terminal id is read fresh for every operation and passed to each later
				// command, including the last-transaction check.
				var terminalId = GetTerminalId();

				var transaction = GetPurchaseTransaction(amount, currency, invoiceNumber, terminalId);

				// Confirms that the terminal's stored last transaction is the one just returned,
				// so a reply belonging to another transaction fails instead of being reported as
				// success.
				ValidateFinancialTransaction(transaction, terminalId);

                // Response code 10 is handed to ReversalPartialApprovement, which always throws,
                // so this path always ends in a failed result whose code says whether the reversal
                // succeeded.
                if (transaction.ResponseCode == 10)
                {
                    ReversalPartialApprovement(transaction.ApprovalCode, amount, transaction.Amount1);
                }

				return BTransactionResult.Ok(transaction);
			}
			catch (Exception exception)
			{
				// A BTransactionException keeps its code. Any other exception is wrapped, and the
				// wrapper's constructor maps channel, parse and response-code failures to error
				// codes, so failures reach the caller as results and are never thrown.
				return BTransactionResult.Failed(exception is BTransactionException
					? exception as BTransactionException
					: new BTransactionException(exception));
			}
			finally
			{
				LogEnd("Purchase");
			}
		}

		public BTransactionResult Cashback(Decimal amount, Decimal cash, Currency currency, String invoiceNumber = null)
		{
			LogBegin("Cashback");

			try
			{
				var terminalId = GetTerminalId();

				var transaction = GetCashbackTransaction(amount, cash, currency, invoiceNumber, terminalId);

				ValidateFinancialTransaction(transaction, terminalId);

                // The approved amount covers goods and cash, so the shortfall is counted from
                // their sum.
                if (transaction.ResponseCode == 10)
                {
                    ReversalPartialApprovement(transaction.ApprovalCode, amount + cash, transaction.Amount1);
                }

				return BTransactionResult.Ok(transaction);
			}
			catch (Exception exception)
			{
				return BTransactionResult.Failed(exception is BTransactionException
					? exception as BTransactionException
					: new BTransactionException(exception));
			}
			finally
			{
				LogEnd("Cashback");
			}
		}

		public BTransactionResult Refund(Decimal amount, Currency currency, String invoiceNumber = null)
		{
			LogBegin("Refund");

			try
			{
				var terminalId = GetTerminalId();
				// Unlike purchase and cashback, a refund that times out is not recovered and fails
				// directly.
				var transaction = GetMerchandiseRefundTransaction(amount, currency, invoiceNumber, terminalId);

				ValidateFinancialTransaction(transaction, terminalId);

				return BTransactionResult.Ok(transaction);
			}
			catch (Exception exception)
			{
				return BTransactionResult.Failed(exception is BTransactionException
					? exception as BTransactionException
					: new BTransactionException(exception));
			}
			finally
			{
				LogEnd("Refund");
			}
		}

		public BTransactionResult Reversal(String approvalCode)
		{
			LogBegin("Reversal");

			try
			{
				var terminalId = GetTerminalId();
				// A reversal skips the last-transaction check that purchase, cashback and refund
				// perform.
				var transaction = GetReversalTransaction(approvalCode, terminalId);

				return BTransactionResult.Ok(transaction);
			}
			catch (Exception exception)
			{
				return BTransactionResult.Failed(exception is BTransactionException
					? exception as BTransactionException
					: new BTransactionException(exception));
			}
			finally
			{
				LogEnd("Reversal");
			}
		}

		public BTransactionResult CloseTotals()
		{
			// The simple commands share ExecuteSimpleTransaction. Their loggingName already ends
			// in a line break, so each of their Begin and End log lines is followed by a blank
			// line.
			return ExecuteSimpleTransaction(() => terminal.CloseTotals(null), "CloseTotals\r\n");
		}

		public BTransactionResult Handshake()
		{
			return ExecuteSimpleTransaction(() => terminal.Handshake(null), "Handshake\r\n");
		}

		public BTransactionResult TMSCallB()
		{
			return ExecuteSimpleTransaction(() => terminal.TMSCallB(null), "TMSCallB\r\n");
		}

		public BTransactionResult TMSCallN()
		{
			return ExecuteSimpleTransaction(() => terminal.TMSCallN(null), "TMSCallN\r\n");
		}

		private void ValidateFinancialTransaction(BMessage transaction, String terminalId)
		{
			// Asks the terminal again instead of relying on the reply; a last-transaction query
			// that does not succeed surfaces its own exception.
			var lastTransactionResponse = terminal.GetLastTransaction(terminalId);
			switch (lastTransactionResponse.State)
			{
				case BCommandResult.BCommandResultState.OK:
					break;

				default:
					throw lastTransactionResponse.Exception;
			}

			// All four fields must equal the reply's, so a matching amount and invoice with a
			// different SequenceId still fails as FAILED_LAST_TRANSACTION_NOT_EXPECTED.
			if (lastTransactionResponse.Response.Amount1 != transaction.Amount1 ||
				lastTransactionResponse.Response.InvoiceNumber2 != transaction.InvoiceNumber2 ||
				lastTransactionResponse.Response.ApprovalCode != transaction.ApprovalCode ||
				lastTransactionResponse.Response.SequenceId != transaction.SequenceId)
			{
				throw BTransactionException.CreateTransactionExceptionWithCode(BTransactionException.TransactionErrorCode.FAILED_LAST_TRANSACTION_NOT_EXPECTED);
			}
		}

		private String GetTerminalId()
		{
			var response = terminal.GetAppInfo(null);
			switch (response.State)
			{
				case BCommandResult.BCommandResultState.OK:
					// The id comes from the header of the application-info reply; any non-OK
					// state, timeout included, throws that reply's exception.
					return response.Response.Header.TerminalId;

				case BCommandResult.BCommandResultState.FAILED_TIMEOUT:
				case BCommandResult.BCommandResultState.FAILED_CODE:
				case BCommandResult.BCommandResultState.FAILED_ERROR:
				default:
					throw response.Exception;
			}
		}

		private BMessage GetPurchaseTransaction(Decimal amount, Currency currency, String invoiceNumber, String terminalId)
		{
			var response = terminal.NormalPurchase(amount, currency, invoiceNumber, terminalId);
			switch (response.State)
			{
				case BCommandResult.BCommandResultState.OK:
					return response.Response;

				case BCommandResult.BCommandResultState.FAILED_TIMEOUT:
					// After a timeout the outcome is unknown, so instead of failing, the purchase
					// is looked up on the terminal and adopted if it matches.
					return TryRestorePurchaseTransactionOnTimeout(terminalId, amount, invoiceNumber);

				case BCommandResult.BCommandResultState.FAILED_CODE:
				case BCommandResult.BCommandResultState.FAILED_ERROR:
				default:
					throw response.Exception;
			}
		}

		private BMessage GetCashbackTransaction(Decimal amount, Decimal cash, Currency currency, String invoiceNumber, String terminalId)
		{
			var response = terminal.PurchaseWithCashback(amount, cash, currency, invoiceNumber, terminalId);
			switch (response.State)
			{
				case BCommandResult.BCommandResultState.OK:
					return response.Response;

				case BCommandResult.BCommandResultState.FAILED_TIMEOUT:
					// Cashback is restored against the combined amount, so goods of 400 with cash
					// of 100 match a last transaction of 500.
					return TryRestorePurchaseTransactionOnTimeout(terminalId, amount + cash, invoiceNumber);

				case BCommandResult.BCommandResultState.FAILED_CODE:
				case BCommandResult.BCommandResultState.FAILED_ERROR:
				default:
					throw response.Exception;
			}
		}

		private BMessage TryRestorePurchaseTransactionOnTimeout(String terminalId, Decimal amount, String invoiceNumber)
		{
			// A passivate timeout is tolerated and the lookup still proceeds; only code and other
			// errors abort the recovery.
			var passivateResponse = terminal.Passivate(terminalId);
			switch (passivateResponse.State)
			{
				case BCommandResult.BCommandResultState.OK:
				case BCommandResult.BCommandResultState.FAILED_TIMEOUT:
					break;

				case BCommandResult.BCommandResultState.FAILED_CODE:
				case BCommandResult.BCommandResultState.FAILED_ERROR:
				default:
					throw passivateResponse.Exception;
			}

			var lastTransactionResponse = terminal.GetLastTransaction(terminalId);
			switch (lastTransactionResponse.State)
			{
				case BCommandResult.BCommandResultState.OK:
					break;

				default:
					throw lastTransactionResponse.Exception;
			}

			// Only amount and invoice number are compared, because no reply, and so no approval
			// code or sequence id, was obtained before the timeout.
			if (lastTransactionResponse.Response.Amount1 != amount ||
				lastTransactionResponse.Response.InvoiceNumber2 != invoiceNumber)
			{
				throw BTransactionException.CreateTransactionExceptionWithCode(BTransactionException.TransactionErrorCode.FAILED_LAST_TRANSACTION_NOT_EXPECTED);
			}

			// The recovered message then goes through ValidateFinancialTransaction in the caller,
			// like a direct reply.
			return lastTransactionResponse.Response;
		}

		private void ReversalPartialApprovement(string approvalCode, decimal amount, decimal? partialAmount)
		{
			// Calls the public Reversal, so its Begin and End log lines appear nested inside the
			// enclosing Purchase or Cashback lines, and its failure is seen only through Success.
			var reversalResult = Reversal(approvalCode);

			// Both branches throw. The unreversed case passes both amounts so the message can show
			// the approved part and the rest: an amount of 500 with partialAmount 300 reports 300
			// and 200.
			if (reversalResult.Success)
			{
                throw BTransactionException.CreateTransactionExceptionWithCode(BTransactionException.TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_REVERSED);
			}
			else
			{
                throw BTransactionException.CreateTransactionExceptionWithCode(BTransactionException.TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_UNREVERSED, amount, partialAmount);
			}
		}

		private BMessage GetMerchandiseRefundTransaction(Decimal amount, Currency currency, String invoiceNumber, String terminalId)
		{
			var response = terminal.MerchandiseReturn(amount, currency, invoiceNumber, terminalId);
			switch (response.State)
			{
				case BCommandResult.BCommandResultState.OK:
					return response.Response;

				case BCommandResult.BCommandResultState.FAILED_TIMEOUT:
				case BCommandResult.BCommandResultState.FAILED_CODE:
				case BCommandResult.BCommandResultState.FAILED_ERROR:
				default:
					throw response.Exception;
			}
		}


		private BMessage GetReversalTransaction(String approvalCode, String terminalId)
		{
			var response = terminal.Reversal(approvalCode, terminalId);
			switch (response.State)
			{
				case BCommandResult.BCommandResultState.OK:
					return response.Response;

				case BCommandResult.BCommandResultState.FAILED_TIMEOUT:
				case BCommandResult.BCommandResultState.FAILED_CODE:
				case BCommandResult.BCommandResultState.FAILED_ERROR:
				default:
					throw response.Exception;
			}
		}


		private BTransactionResult ExecuteSimpleTransaction(Func<BCommandResult> commandHandler, String loggingName)
		{
			LogBegin(loggingName);

			try
			{
				// The delegate runs inside the try, so an exception thrown by the terminal call
				// itself also becomes a failed result.
				var response = commandHandler.Invoke();
				switch (response.State)
				{
					case BCommandResult.BCommandResultState.OK:
						return BTransactionResult.Ok(response.Response);

					case BCommandResult.BCommandResultState.FAILED_TIMEOUT:
					case BCommandResult.BCommandResultState.FAILED_CODE:
					case BCommandResult.BCommandResultState.FAILED_ERROR:
					default:
						throw response.Exception;
				}
			}
			catch (Exception exception)
			{
				return BTransactionResult.Failed(exception is BTransactionException
					? exception as BTransactionException
					: new BTransactionException(exception));
			}
			finally
			{
				LogEnd(loggingName);
			}
		}

		/// <summary>
		/// Closes the channel before the closing log line and flushes only rolling file appenders
		/// so the session footer reaches disk, then removes and closes this client's appender.
		/// </summary>
		public void Dispose()
		{
			channel.Close();

			logger.Debug("====================\r\n\r\n");
			FlushLogger();
			((Logger)logger.Logger).RemoveAppender(logAppender);
			logAppender.Close();
		}

		private void LogBegin(String loggingName)
		{
			// The timestamp is local time in twelve digits, from two-digit year through seconds,
			// with no separators.
			logger.DebugFormat("[{0}] Begin {1}\r\n", DateTime.Now.ToString("yyMMddHHmmss"), loggingName);
		}

		private void LogEnd(String loggingName)
		{
			logger.DebugFormat("[{0}] End {1}\r\n", DateTime.Now.ToString("yyMMddHHmmss"), loggingName);
		}

		private void FlushLogger()
		{
			// The shared logger may also hold appenders of other live clients; every rolling file
			// appender among them is flushed, not only this client's.
			var loggerAppenders = ((Logger)logger.Logger).Appenders;
			foreach (var loggerAppender in loggerAppenders)
			{
				var appender = loggerAppender as RollingFileAppender;
				if (appender != null)
				{
					appender.Flush(0);
				}
			}
		}

	}

	public class BTransactionException : Exception
	{

		public static BTransactionException CreateTransactionExceptionWithCode(TransactionErrorCode code, Decimal? amount = null, Decimal? partialAmount = null)
		{
			// Codes without a case below, such as FAILED_CODE, produce an exception with an empty
			// message.
			var error = String.Empty;

			switch (code)
			{
				case TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_REVERSED:
					error = "Nedostatečné prostředky na účtu. Transakce byla zrušena.";
					break;

				case TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_UNREVERSED:
                    // Needs both amounts for this code. The remainder is rounded to two decimals,
                    // so 500 and a partialAmount of 320.5 give 179.50.
                    error = String.Format("Byla provedena částečná autorizace ve výši {0} Kč. Částku {1} Kč doplatit v hotovosti.", partialAmount, Math.Round((amount.Value - partialAmount.Value), 2));
					break;

				case TransactionErrorCode.FAILED_LAST_TRANSACTION_NOT_EXPECTED:
					error = "Požadovaná transakce nebyla provedena. Opakujte operaci.";
					break;
			}

			return new BTransactionException(code, error);
		}

		private BTransactionException(TransactionErrorCode code, String message) : base(message)
		{
			ErrorCode = code;
		}

		public BTransactionException(Exception innerException) : base(innerException.Message, innerException)
		{
			// Channel and message-parse failures share FAILED_CHANNEL; in every branch the inner
			// exception's message becomes this exception's message.
			if (innerException is BChannelException || innerException is BMessageParseException)
			{
				ErrorCode = TransactionErrorCode.FAILED_CHANNEL;
			}
			else if (innerException is BCommandCodeException)
			{
				ErrorCode = TransactionErrorCode.FAILED_CODE;
			}
			else
			{
				ErrorCode = TransactionErrorCode.FAILED_UNHANDLED_EXCEPTION;
			}
		}

        public enum TransactionErrorCode
        {
            FAILED_CODE = -1,
            FAILED_CHANNEL = -2,
            FAILED_UNHANDLED_EXCEPTION = -3,
            FAILED_PARTIAL_APPROVEMENT_REVERSED = -4,
            FAILED_PARTIAL_APPROVEMENT_UNREVERSED = -5,
            FAILED_LAST_TRANSACTION_NOT_EXPECTED = -6,
        };

        public TransactionErrorCode ErrorCode { get; private set; }
	}

	public class BTransactionResult
	{
		public static BTransactionResult Ok(BMessage response)
		{
			return new BTransactionResult()
			{
				Response = response
			};
		}

		public static BTransactionResult Failed(BTransactionException exception)
		{
			return new BTransactionResult()
			{
				Error = exception
			};
		}

		private BTransactionResult()
		{
		}

		public BMessage Response { get; private set; }
		public BTransactionException Error { get; private set; }

		/// <summary>
		/// Success reads only Response; Error is not consulted.
		/// </summary>
		public Boolean Success { get { return Response != null; } }
	}
}
