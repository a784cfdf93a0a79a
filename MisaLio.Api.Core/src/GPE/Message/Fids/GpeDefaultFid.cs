/*
 * Fallback field for any id, whose value is kept and returned as plain ASCII text. GpeFidFactory
 * uses it for sub-fields of composites and for ids with no typed class.
 */
using MisaLio.Api.Core.Services.Terminal.GPE.Common;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message.Fids
{
    public class GpeDefaultFid : GpePrimitiveFid<string>
    {
        public GpeDefaultFid(byte id, byte[] bytes)
            : base(id, bytes)
        {
        }

        public GpeDefaultFid(byte id, string value)
            : base(id)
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
