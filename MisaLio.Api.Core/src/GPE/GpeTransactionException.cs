/*
 * Exception that carries a TransactionErrorCode as well as a message, used by GpeClient for every
 * failed result. The factory builds one from a code chosen by client logic, with a fixed message
 * per code. The public constructor wraps another exception, reuses its message and derives the
 * code from the wrapped exception's type.
 */
using System;
using MisaLio.Api.Core.Services.Terminal.GPE.Channel;
using MisaLio.Api.Core.Services.Terminal.GPE.Message;
using MisaLio.Api.Core.Services.Terminal.GPE.Terminal;

namespace MisaLio.Api.Core.Services.Terminal.GPE {

    public class GpeTransactionException : Exception {

        /// <summary>
        /// All values are negative. -1 to -3 are set by the wrapping constructor; the others are
        /// passed to the factory.
        /// </summary>
        public enum TransactionErrorCode {
            FAILED_CODE = -1,
            FAILED_CHANNEL = -2,
            FAILED_UNHANDLED_EXCEPTION = -3,
            FAILED_PARTIAL_APPROVEMENT_REVERSED = -4,
            FAILED_PARTIAL_APPROVEMENT_UNREVERSED = -5,
            FAILED_LAST_TRANSACTION_NOT_EXPECTED = -6
        }

        public TransactionErrorCode ErrorCode { get; private set; }

        #region constructors

        /// <summary>
        /// Only the three codes in the switch get a message; any other code produces an exception
        /// with an empty message.
        /// </summary>
        public static GpeTransactionException CreateTransactionExceptionWithCode(TransactionErrorCode code, decimal? amount = null, decimal? partialAmount = null) {
            string message = string.Empty;
            switch (code) {
                case TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_REVERSED: message = "Nedostatečné prostředky na účtu. Transakce byla zrušena."; break;
                // Both amounts must be given, or .Value throws InvalidOperationException. Example:
                // amount 500 and partialAmount 320.5 show 320.5 and Math.Round(179.5, 2) = 179.5.
                case TransactionErrorCode.FAILED_PARTIAL_APPROVEMENT_UNREVERSED: message = string.Format("Byla provedena částečná autorizace ve výši {0} Kč. Částku {1} Kč doplatit v hotovosti.", partialAmount, Math.Round(amount.Value - partialAmount.Value, 2)); break;
                case TransactionErrorCode.FAILED_LAST_TRANSACTION_NOT_EXPECTED: message = "Požadovaná transakce nebyla provedena. Opakujte operaci."; break;
            }

            return new GpeTransactionException(code, message);
        }

        private GpeTransactionException(TransactionErrorCode code, string message) : base(message) {
            this.ErrorCode = code;
        }

        /// <summary>
        /// innerException must not be null, since its Message is read. Channel and parse failures
        /// map to FAILED_CHANNEL, rejected response codes to FAILED_CODE, and anything else to
        /// FAILED_UNHANDLED_EXCEPTION.
        /// </summary>
        public GpeTransactionException(Exception innerException) : base(innerException.Message, innerException) {
            if (innerException is GpeChannelException || innerException is GpeMessageParseException) {
                ErrorCode = TransactionErrorCode.FAILED_CHANNEL;
            } else if (innerException is GpeCommandCodeException) {
                ErrorCode = TransactionErrorCode.FAILED_CODE;
            } else {
                ErrorCode = TransactionErrorCode.FAILED_UNHANDLED_EXCEPTION;
            }
        }

        #endregion
    }
}
