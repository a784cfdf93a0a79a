/*
 * Response code field holding a short as ASCII decimal digits; GpeMessage.CreateErrorMessage fills
 * it through SetResponseCode.
 */
using System;
using System.Globalization;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpeResponseCodeFid : GpePrimitiveFid<Int16>
    {
        public GpeResponseCodeFid(byte[] bytes)
            : base(Common.GpeConstants.Fid.RESPONSE_CODE, bytes)
        {
        }

        public GpeResponseCodeFid(Int16 value)
            : base(Common.GpeConstants.Fid.RESPONSE_CODE)
        {
            SetValue(value);
        }

        public override Int16 GetValue()
        {
            return GpeDataConverter.ToInt16(this.asciiBytes, NumberStyles.Integer);
        }

        public override void SetValue(Int16 value)
        {
            // Padded to at least three digits: 5 becomes "005" and -1 becomes "-001"; wider values
            // are not cut.
            this.asciiBytes = GpeDataConverter.ToBytes(value, 3);
        }
    }
}
