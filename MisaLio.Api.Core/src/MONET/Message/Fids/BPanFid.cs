/*
 * Card-number field kept as ASCII text exactly as received or set. This class applies no masking,
 * padding or digit check.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BPanFid : BPrimitiveFid<string>
    {
        public BPanFid(byte[] bytes) : base(BConstants.FID_ID_PAN, bytes)
        {
        }

        public BPanFid(string value) : base(BConstants.FID_ID_PAN, null)
        {
            SetValue(value);
        }

        public override string GetValue()
        {
            return BDataConverter.ToString(this.asciiBytes);
        }

        public override void SetValue(string value)
        {
            this.asciiBytes = BDataConverter.ToBytes(value);
        }
    }
}
