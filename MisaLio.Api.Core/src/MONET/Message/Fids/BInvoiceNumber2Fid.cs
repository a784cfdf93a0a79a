/*
 * Text subfield carried inside composite field 9, which BMessage reaches through GetSubfid and
 * AddSubfid. The value is kept as ASCII bytes. Its id shares a byte with the top-level
 * FID_ID_INVOICE_NUMBER_1.
 */
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BInvoiceNumber2Fid : BPrimitiveFid<string>
    {
        public BInvoiceNumber2Fid(byte[] bytes) : base(BConstants.SUBFID_ID_INVOICE_NUMBER_2, bytes)
        {
        }

        public BInvoiceNumber2Fid(string value) : base(BConstants.SUBFID_ID_INVOICE_NUMBER_2, null)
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
