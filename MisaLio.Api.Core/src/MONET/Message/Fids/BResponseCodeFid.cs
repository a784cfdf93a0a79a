/*
 * Response-code field written as a zero-padded decimal of at least three digits, so 5 becomes
 * "005" and 100 stays "100". Reading parses the digits back as a short.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BResponseCodeFid : BPrimitiveFid<short>
    {
        public BResponseCodeFid(byte[] bytes) : base(BConstants.FID_ID_RESPONSE_CODE, bytes)
        {
        }

        public BResponseCodeFid(short value) : base(BConstants.FID_ID_RESPONSE_CODE, null)
        {
            SetValue(value);
        }

        public override short GetValue()
        {
            return BDataConverter.ToInt16(asciiBytes);
        }

        public override void SetValue(short value)
        {
            this.asciiBytes = BDataConverter.ToBytes(value, 3);
        }
    }
}
