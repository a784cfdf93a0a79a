/*
 * Exception thrown by BMessage.Parse. Its code separates framing problems (too short, no STX, no
 * ETX) from any other failure, which it keeps as the inner exception.
 */
using System;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public class BMessageParseException : Exception
    {
        public enum ErrorCode : int
        {
            EMPTY_MSG = -1,
            STX_MISSING = -2,
            ETX_MISSING = -3,
            OTHER = -4,
        };

        public BMessageParseException(ErrorCode errorCode)
        {
            Code = errorCode;
        }

        public BMessageParseException(ErrorCode errorCode, Exception ex)
            : base(ex.Message, ex)
        {
            Code = errorCode;
        }

        public ErrorCode Code { get; set; }
    }
}
