/*
 * Card brand field stored as raw ASCII bytes and returned as text, with no check or mapping of the
 * brand value.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpeCardBrandFid : GpePrimitiveFid<string>
    {
        public GpeCardBrandFid(byte[] bytes)
            : base(Common.GpeConstants.Fid.CARD_BRAND, bytes)
        {
        }

        public GpeCardBrandFid(string value)
            : base(Common.GpeConstants.Fid.CARD_BRAND)
        {
            SetValue(value);
        }

        public override string GetValue()
        {
            // Bytes above 127 decode as '?' under the default ASCII encoding.
            return GpeDataConverter.ToString(this.asciiBytes);
        }

        public override void SetValue(string value)
        {
            this.asciiBytes = GpeDataConverter.ToBytes(value);
        }
    }
}
