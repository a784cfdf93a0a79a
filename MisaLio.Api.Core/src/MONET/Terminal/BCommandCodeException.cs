/*
 * Carries a terminal reply that BCommandResult classifies as FAILED_CODE, using its ServerMessage
 * as the message and its ResponseCode, which must have a value, as Code.
 */
using System;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Terminal
{
	public class BCommandCodeException : Exception
	{

		public BCommandCodeException(BMessage responseWithBadCode) : base(responseWithBadCode.ServerMessage)
		{
			Code = responseWithBadCode.ResponseCode.Value;
			Response = responseWithBadCode;
		}

		public Int16 Code { get; private set; }

		public override string ToString()
		{
			return String.Format("BCommandCodeException {0}", this.Code);
		}

		public BMessage Response { get; private set; }
	}
}
