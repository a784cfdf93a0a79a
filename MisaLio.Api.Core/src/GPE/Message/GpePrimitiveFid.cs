/*
 * Base for single-value fields. It stores the value as the ASCII bytes that follow the id byte on
 * the wire, and subclasses convert between those bytes and T in GetValue and SetValue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    public abstract class GpePrimitiveFid<T> : GpeFid
    {
        protected byte[] asciiBytes;

        public GpePrimitiveFid(byte id, byte[] bytes = null) : base(id)
        {
            this.asciiBytes = bytes ?? new byte[0];
        }

        public override byte[] ToBytes()
        {
            // No length or terminator is written; the enclosing FS or GS delimiter marks where the
            // value ends.
            List<byte> buffer = new List<byte>() { base.Id };
            buffer.AddRange(this.asciiBytes);
            return buffer.ToArray();
        }

        public override string ToString()
        {
            return Encoding.ASCII.GetString(ToBytes());
        }

        public abstract void SetValue(T value);
        public abstract T GetValue();
    }
}
