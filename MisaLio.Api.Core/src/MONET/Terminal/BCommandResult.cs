/*
 * Holds the outcome of one terminal command as either a reply message or an exception. It derives
 * from them the state that BClient switches on to choose success, timeout recovery or failure.
 */
using System;
using MisaLio.Api.Core.Services.Terminal.MONET.Channel;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Terminal
{
	public class BCommandResult
	{
		public enum BCommandResultState
		{

			OK,
			FAILED_CODE,
			FAILED_TIMEOUT,
			FAILED_ERROR
		}

		public static BCommandResult CreateForResponse(BMessage response)
		{
			return new BCommandResult()
			{
				Response = response
			};
		}

		public static BCommandResult CreateForException(Exception exception)
		{
			return new BCommandResult()
			{
				Exception = exception
			};
		}

		private BCommandResult()
		{
		}

		public BMessage Response { get; private set; }
		public Exception Exception { get; private set; }

		public BCommandResultState State
		{
			get
			{
				// Any reply counts as OK whatever its content. A channel exception maps to
				// FAILED_TIMEOUT only for TIMEOUT; other channel codes, other exception types and
				// a missing exception all fall to FAILED_ERROR.
				if (Response != null)
				{
					return BCommandResultState.OK;
				}

				var channelException = Exception as BChannelException;
				if (channelException != null)
				{
					if (channelException.Code == BChannelException.ErrorCode.TIMEOUT)
					{
						return BCommandResultState.FAILED_TIMEOUT;
					}
				}
				else if (Exception is BCommandCodeException)
				{
					return BCommandResultState.FAILED_CODE;
				}

				return BCommandResultState.FAILED_ERROR;
			}
		}
	}
}
