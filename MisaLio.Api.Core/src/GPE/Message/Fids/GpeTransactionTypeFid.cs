/*
 * A transaction-type field whose value is kept as ASCII bytes in the inherited asciiBytes. The
 * Transaction constructor passes null to the base and then fills the bytes through SetValue. The
 * byte constructor passes received bytes on, and GetValue parses them each time it is called.
 */
using System.Globalization;
using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using static MisaLio.Api.Core.Services.Terminal.GPE.Common.GpeConstants;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
	public class GpeTransactionTypeFid : GpePrimitiveFid<Transaction>
	{
		public GpeTransactionTypeFid(byte[] bytes) : base(GpeConstants.FID_ID_TRANSACTION_TYPE, bytes)
		{
		}

		public GpeTransactionTypeFid(Transaction value) : base(GpeConstants.FID_ID_TRANSACTION_TYPE, null)
		{
			SetValue(value);
		}

		public override Transaction GetValue()
		{
			// A number with no matching Transaction member casts without error.
			return (Transaction)GpeDataConverter.ToInt16(asciiBytes, NumberStyles.Integer);
		}

		public override void SetValue(Transaction value)
		{
			asciiBytes = GpeDataConverter.ToBytes((short)value, 2, "D");
		}
	}
}
