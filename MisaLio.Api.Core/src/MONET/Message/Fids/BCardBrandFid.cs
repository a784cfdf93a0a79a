/*
 * Card-brand field stored as ASCII text. The byte constructor keeps the received bytes untouched.
 * The string constructor and SetValue encode through BDataConverter, so non-ASCII letters become
 * '?'.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BCardBrandFid : BPrimitiveFid<string>
    {
        public BCardBrandFid(byte[] bytes) : base(BConstants.FID_ID_CARD_BRAND, bytes)
        {
        }

        public BCardBrandFid(string value) : base(BConstants.FID_ID_CARD_BRAND, null)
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
