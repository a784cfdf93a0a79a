/*
 * Currency field that stores the enum's numeric value as a decimal string, zero-padded to at least
 * two digits by the converter's default. Reading parses the digits as a short and casts them to
 * Currency, so an unlisted number yields an unnamed enum value instead of an error.
 */
using MisaLio.Api.Core.Services.Terminal.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BCurrencyCodeFid : BPrimitiveFid<Currency>
    {
        public BCurrencyCodeFid(byte[] bytes) : base(BConstants.FID_ID_CURRENCY_CODE, bytes)
        {
        }

        public BCurrencyCodeFid(Currency value) : base(BConstants.FID_ID_CURRENCY_CODE, null)
        {
            SetValue(value);
        }

        public override Currency GetValue()
        {
            return (Currency)BDataConverter.ToInt16(this.asciiBytes);
        }

        public override void SetValue(Currency value)
        {
            this.asciiBytes = BDataConverter.ToBytes((short)value);
        }
    }
}
