/*
 * Turns channel failures into one exception type that carries a coarse Code. The private
 * constructors leave the two static factories as the only way to build one, and each factory sets
 * Code.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Channel
{
	public class GpeChannelException : Exception
	{
		public enum ErrorCode
		{
			TIMEOUT,
			ABORT,
			GENERAL
		}

		public ErrorCode Code { get; private set; }

		public static GpeChannelException FailedWithException(Exception exception)
		{
			ErrorCode detailCode;
			string subMessage = "chyba spojení: ";
			// The result is TIMEOUT only when an IOException wraps a SocketException that reports
			// TimedOut, which is how a stream read timeout surfaces. Anything else, including a
			// bare SocketException, becomes GENERAL.
			if (exception is IOException && (exception.InnerException is SocketException && (exception.InnerException as SocketException).SocketErrorCode == SocketError.TimedOut))
			{
				detailCode = ErrorCode.TIMEOUT;
				subMessage += "vypršel čas";
			}
			else
			{
				detailCode = ErrorCode.GENERAL;
				subMessage += exception.Message;
			}

			return new GpeChannelException(exception, subMessage) { Code = detailCode };
		}

		public static GpeChannelException FailedAbort()
		{
			return new GpeChannelException("chyba spojení: přerušeno") { Code = ErrorCode.ABORT };
		}

		private GpeChannelException(string message) : base(message) { }

		private GpeChannelException(Exception innerException, string message) : base(message, innerException) { }

		public override string ToString()
		{
			return string.Format("GpeChannelException {0}: {1}", Code, Message);
		}
	}
}
