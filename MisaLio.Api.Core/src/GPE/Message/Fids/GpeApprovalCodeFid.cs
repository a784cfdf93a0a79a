/*
 * Approval code field carried as ASCII text; the byte constructor keeps received bytes unparsed
 * and the string constructor encodes through SetValue.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpeApprovalCodeFid : GpePrimitiveFid<string>
    {
        public GpeApprovalCodeFid(byte[] bytes)
            : base(Common.GpeConstants.Fid.APPROVAL_CODE, bytes)
        {
        }

        public GpeApprovalCodeFid(string value)
            : base(Common.GpeConstants.Fid.APPROVAL_CODE)
        {
            SetValue(value);
        }

        public override string GetValue()
        {
            return GpeDataConverter.ToString(this.asciiBytes);
        }

        public override void SetValue(string value)
        {
            // Encoding.ASCII turns each non-ASCII character into '?', and a null string throws.
            this.asciiBytes = GpeDataConverter.ToBytes(value);
        }
    }
}
