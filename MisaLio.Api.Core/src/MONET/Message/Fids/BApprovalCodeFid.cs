/*
 * Approval-code field holding its text as plain ASCII bytes, with no padding or length check.
 * GetValue returns exactly what was received or set, except that non-ASCII characters were already
 * turned into '?' when set.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BApprovalCodeFid : BPrimitiveFid<string>
    {
        public BApprovalCodeFid(byte[] bytes) : base(BConstants.FID_ID_APPROVAL_CODE, bytes)
        {
        }

        public BApprovalCodeFid(string value) : base(BConstants.FID_ID_APPROVAL_CODE, null)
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
