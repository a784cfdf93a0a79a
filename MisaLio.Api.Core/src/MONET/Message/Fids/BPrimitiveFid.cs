/*
 * Base for single-value fields. It stores the value as encoded bytes and serializes as the
 * one-byte identifier followed by those bytes. Each subclass defines the typed encoding in
 * SetValue and the decoding in GetValue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MisaLio.Api.Core.Services.Terminal.MONET.Message;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message.Fids
{
    public abstract class BPrimitiveFid<T> : BFid
    {
        protected byte[] asciiBytes;

        public abstract void SetValue(T value);
        public abstract T GetValue();

        public BPrimitiveFid(byte id, byte[] bytes = null)
            : base(id)
        {
            // A null array becomes an empty one, so a field built without bytes serializes as just
            // its id and ToBytes never meets null.
            this.asciiBytes = bytes ?? new byte[0];
        }

        public override byte[] ToBytes()
        {
            List<byte> bytes = new List<byte> { Id };
            bytes.AddRange(asciiBytes);

            return bytes.ToArray();
        }

        public override string ToString()
        {
            return Encoding.ASCII.GetString(ToBytes());
        }
    }
}
