/*
 * Parse error carrying one of seven negative codes, which tell which check in GpeMessage.Parse,
 * ParseFids or GpeHeader.Parse failed.
 */
using System;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    public class GpeMessageParseException : Exception
    {
        public enum ErrorCode
        {
            EMPTY_MSG       = -1,
            STX_MISSING     = -2,
            ETX_MISSING     = -3,
            CRC_INVALID     = -4,
            INVALID_HEADER  = -5,
            INVALID_FIDS    = -6,
            TERMINALID_MISSING = -7
        }

        public GpeMessageParseException(ErrorCode errorCode)
            : base()
        {
                this.Code = errorCode;
        }

        /// <summary>
        /// Takes the inner exception's message as its own, so ex must not be null.
        /// </summary>
        public GpeMessageParseException(ErrorCode errorCode, Exception ex)
            : base(ex.Message, ex)
        {
            this.Code = errorCode;
        }

        /// <summary>
        /// Shows only the code and the message, leaving out the stack trace and inner exception
        /// that Exception.ToString would include.
        /// </summary>
        public override string ToString()
        {
            return $"GpeMessageParseException {this.Code}: {this.Message}";
        }

        public ErrorCode Code { get; set; }
    }
}
