/*
 * PAN field stored as the exact ASCII bytes given or received, with the full text returned by
 * GetValue; neither direction masks, trims or checks the digits.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpePanFid : GpePrimitiveFid<string>
    {
        public GpePanFid(byte[] bytes)
            : base(Common.GpeConstants.Fid.PAN, bytes)
        {
        }

        public GpePanFid(string value)
            : base(Common.GpeConstants.Fid.PAN)
        {
            SetValue(value);
        }

        public override string GetValue()
        {
            return GpeDataConverter.ToString(this.asciiBytes);
        }

        public override void SetValue(string value)
        {
            this.asciiBytes = GpeDataConverter.ToBytes(value);
        }
    }
}
