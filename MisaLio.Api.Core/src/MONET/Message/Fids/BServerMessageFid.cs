/*
 * Server-message text field that reads and writes with different encodings. GetValue decodes with
 * ISO-8859-2 (code page 28592), so accented letters in received text survive. SetValue encodes
 * with ASCII, so such letters become '?'. The static constructor registers the code-pages provider
 * before any instance can request that encoding.
 */
using System.Text;
using MisaLio.Api.Core.Services.Terminal.MONET.Common;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BServerMessageFid : BPrimitiveFid<string>
    {
        static BServerMessageFid()
        {
            // .NET knows code page 28592 only through the code-pages provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public BServerMessageFid(byte[] bytes) : base(BConstants.FID_ID_SERVER_MSG, bytes)
        {
        }

        public BServerMessageFid(string value) : base(BConstants.FID_ID_SERVER_MSG, null)
        {
            SetValue(value);
        }

        public override string GetValue()
        {
            return BDataConverter.ToString(asciiBytes, Encoding.GetEncoding(28592));
        }

        public override void SetValue(string value)
        {
            this.asciiBytes = BDataConverter.ToBytes(value);
        }
    }
}
