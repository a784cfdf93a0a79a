/*
 * Amount field whose value travels as ASCII digits with two implied decimal places: SetValue
 * writes 12.5 as "1250" and GetValue reads "1250" back as 12.50.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpeAmountFid : GpePrimitiveFid<decimal>
    {
        const int DIGITS = 2;

        /// <summary>
        /// Keeps the received bytes unparsed, so bad digits throw only when GetValue runs.
        /// </summary>
        public GpeAmountFid(byte[] bytes)
            : base(Common.GpeConstants.Fid.AMOUNT, bytes)
        {
        }

        public GpeAmountFid(decimal value)
            : base(Common.GpeConstants.Fid.AMOUNT)
        {
            SetValue(value);
        }

        public override decimal GetValue()
        {
            return GpeDataConverter.ToDecimal(this.asciiBytes, DIGITS);
        }

        public override void SetValue(decimal value)
        {
            this.asciiBytes = GpeDataConverter.ToBytes(value, DIGITS);
        }
    }
}
