/*
 * Exception for channel failures, tagged with an ErrorCode and built only through two factory
 * methods. One wraps a caught exception and the other signals an aborted read.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Channel {

    public class BChannelException : Exception
    {

        public enum ErrorCode
        {
            TIMEOUT,
            ABORT,
            GENERAL
        }

        public ErrorCode Code { get; private set; }

        private BChannelException()
        {
        }

        private BChannelException(Exception innerException) : base(innerException.Message, innerException)
        {
        }

        /// <summary>
        /// TIMEOUT is chosen only for an IOException whose inner exception is a SocketException
        /// with TimedOut, as NetworkStream raises when a read passes ReceiveTimeout. Every other
        /// exception becomes GENERAL, and its message and inner exception are kept.
        /// </summary>
        public static BChannelException FailedWithException(Exception exception)
        {
            ErrorCode code;

            if (exception is IOException)
            {
                SocketException socketException = exception.InnerException as SocketException;
                if (socketException != null && socketException.SocketErrorCode == SocketError.TimedOut)
                {
                    code = ErrorCode.TIMEOUT;
                }
                else
                {
                    code = ErrorCode.GENERAL;
                }
            }
            else
            {
                code = ErrorCode.GENERAL;
            }

            return new BChannelException(exception)
            {
                Code = code
            };
        }

        /// <summary>
        /// Has no inner exception and no message of its own, so Message is the default text
        /// supplied by Exception.
        /// </summary>
        public static BChannelException FailedAbort()
        {
            return new BChannelException
            {
                Code = ErrorCode.ABORT
            };
        }

        /// <summary>
        /// Shows the code and message without a stack trace.
        /// </summary>
        public override string ToString()
        {
            return $"GpeChannelException {Code}: {this.Message}";
        }
    }
}
