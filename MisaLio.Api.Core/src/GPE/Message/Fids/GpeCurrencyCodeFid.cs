/*
 * Currency field held as the ASCII decimal digits of the Currency enum's numeric value, converted
 * through short in both directions.
 */
using MisaLio.Api.Core.Services.Terminal.Common;
using System.Globalization;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpeCurrencyCodeFid : GpePrimitiveFid<Currency>
    {
        public GpeCurrencyCodeFid(byte[] bytes)
            : base(Common.GpeConstants.Fid.CURRENCY_CODE, bytes)
        {
        }

        public GpeCurrencyCodeFid(Currency value)
            : base(Common.GpeConstants.Fid.CURRENCY_CODE)
        {
            SetValue(value);
        }

        public override Currency GetValue()
        {
            // Parsing allows surrounding whitespace and a sign, and the cast accepts numbers that
            // no Currency member names.
            return (Currency)GpeDataConverter.ToInt16(this.asciiBytes, NumberStyles.Integer);
        }

        public override void SetValue(Currency value)
        {
            // Written at least two digits wide: 5 becomes "05" and 978 stays "978".
            this.asciiBytes = GpeDataConverter.ToBytes((short)value);
        }
    }
}
