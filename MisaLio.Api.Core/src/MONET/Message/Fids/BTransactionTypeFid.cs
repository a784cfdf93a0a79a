/*
 * Transaction-type field that stores the enum's numeric value as a two-digit decimal, so REVERSAL
 * is written "10" and NORMAL_PURCHASE "00". GetValue parses the digits as a short and casts them,
 * so an unlisted number gives an unnamed enum value.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BTransactionTypeFid : BPrimitiveFid<BConstants.Transaction>
    {
        public BTransactionTypeFid(byte[] bytes) : base(BConstants.FID_ID_TRANSACTION_TYPE, bytes)
        {
        }

        public BTransactionTypeFid(BConstants.Transaction value) : base(BConstants.FID_ID_TRANSACTION_TYPE, null)
        {
            SetValue(value);
        }

        public override BConstants.Transaction GetValue()
        {
            return (BConstants.Transaction)BDataConverter.ToInt16(asciiBytes);
        }

        public override void SetValue(BConstants.Transaction value)
        {
            this.asciiBytes = BDataConverter.ToBytes((short)value);
        }
    }
}
