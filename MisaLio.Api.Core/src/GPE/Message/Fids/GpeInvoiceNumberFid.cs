/*
 * Invoice number field stored as ASCII text. GpeMessage.SetInvoiceNumber skips null, so null
 * reaches this class only when it is built directly, and then SetValue throws.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpeInvoiceNumberFid : GpePrimitiveFid<string>
    {
        public GpeInvoiceNumberFid(byte[] bytes)
            : base(Common.GpeConstants.Fid.INVOICE_NUMBER, bytes)
        {
        }

        public GpeInvoiceNumberFid(string value)
            : base(Common.GpeConstants.Fid.INVOICE_NUMBER)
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
