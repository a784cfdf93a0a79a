/*
 * Transaction id field holding a long as ASCII decimal digits.
 */
using System.Globalization;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpeTransactionIdFid : GpePrimitiveFid<long>
    {
        public GpeTransactionIdFid(byte[] bytes)
            : base(Common.GpeConstants.Fid.TRANSACTION_ID, bytes)
        {
        }

        /// <summary>
        /// Takes an int, which is widened to long for SetValue.
        /// </summary>
        public GpeTransactionIdFid(int value)
            : base(Common.GpeConstants.Fid.TRANSACTION_ID)
        {
            SetValue(value);
        }

        public override long GetValue()
        {
            return GpeDataConverter.ToInt64(this.asciiBytes, NumberStyles.Integer);
        }

        public override void SetValue(long value)
        {
            // Writes at least twelve digits, zero padded: 42 becomes "000000000042". Longer
            // numbers are written in full.
            this.asciiBytes = GpeDataConverter.ToBytes(value, 12);
        }
    }
}
