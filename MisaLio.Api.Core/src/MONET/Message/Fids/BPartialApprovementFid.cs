/*
 * Numeric subfield of composite 9, written as a decimal of at least one digit, so 0 becomes "0"
 * and 12 becomes "12". GetValue parses it back as a short and throws on an empty or non-numeric
 * value.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BPartialApprovementFid : BPrimitiveFid<short>
    {
        public BPartialApprovementFid(byte[] bytes) : base(BConstants.SUBFID_ID_PARTIAL_APPROVEMENT, bytes)
        {
        }

        public BPartialApprovementFid(short value) : base(BConstants.SUBFID_ID_PARTIAL_APPROVEMENT, null)
        {
            SetValue(value);
        }

        public override short GetValue()
        {
            return BDataConverter.ToInt16(asciiBytes);
        }

        public override void SetValue(short value)
        {
            this.asciiBytes = BDataConverter.ToBytes(value, 1);
        }
    }
}
