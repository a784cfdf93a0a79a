/*
 * Sequence-number field written as a zero-padded nine-digit decimal, so 42 becomes "000000042".
 * Longer values are written in full, and reading parses the digits back as an int.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BSequenceIdFid : BPrimitiveFid<int>
    {
        public BSequenceIdFid(byte[] bytes) : base(BConstants.FID_ID_SEQ_ID, bytes)
        {
        }

        public BSequenceIdFid(int value) : base(BConstants.FID_ID_SEQ_ID, null)
        {
            SetValue(value);
        }

        public override int GetValue()
        {
            return BDataConverter.ToInt32(asciiBytes);
        }

        public override void SetValue(int value)
        {
            this.asciiBytes = BDataConverter.ToBytes(value, 9);
        }
    }
}
