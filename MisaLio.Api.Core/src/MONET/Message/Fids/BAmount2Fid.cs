/*
 * Second amount field, encoded like the first with two implied decimals. So 5 is written "500",
 * and a received "7" reads back as 0.07. Received bytes are stored as they are and parsed only
 * when GetValue is called.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BAmount2Fid : BPrimitiveFid<decimal>
    {
        private const int DIGITS = 2;

        public BAmount2Fid(byte[] bytes) : base(BConstants.FID_ID_AMOUNT_2, bytes)
        {
        }

        public BAmount2Fid(decimal value) : base(BConstants.FID_ID_AMOUNT_2, null)
        {
            SetValue(value);
        }

        public override decimal GetValue()
        {
            return BDataConverter.ToDecimal(this.asciiBytes, DIGITS);
        }

        public override void SetValue(decimal value)
        {
            this.asciiBytes = BDataConverter.ToBytes(value, DIGITS);
        }
    }
}
