/*
 * Text field whose identifier is supplied by the caller instead of being fixed by the class. Its
 * value is stored and read back as ASCII, so it can carry any id as a plain string.
 */
namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public class BDefaultFid : BPrimitiveFid<string>
    {
        public BDefaultFid(byte id, byte[] bytes) : base(id, bytes)
        {
        }

        public BDefaultFid(byte id, string value) : base(id, null)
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
