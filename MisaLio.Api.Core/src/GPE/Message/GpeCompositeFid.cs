/*
 * Group field that holds a list of sub-fields and serializes them after its own id byte, each one
 * preceded by the GS delimiter. GpeMessage parsing recognizes a composite by that GS right after
 * the id.
 */
using MisaLio.Api.Core.Services.Terminal.GPE.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    public class GpeCompositeFid : GpeFid
    {
        private List<GpeFid> subFids;

        public GpeCompositeFid(byte id, List<GpeFid> subFids = null) : base(id)
        {
            // A list passed in is kept, not copied, so the caller's later changes to it show up
            // here.
            this.subFids = subFids ?? new List<GpeFid>();
        }

        public void AddFid(GpeFid fid)
        {
            subFids.Add(fid);
        }

        public GpeFid GetFid(byte id)
        {
            // Returns the first sub-field with the id, or null.
            foreach (var item in subFids)
            {
                if (item.Id == id)
                    return item;
            }
            return null;
        }

        public override byte[] ToBytes()
        {
            var buffer = new List<byte>();
            buffer.Add(this.Id);
            foreach (var item in this.subFids)
            {
                buffer.Add(GpeConstants.Delimiter.GROUP);
                buffer.AddRange(item.ToBytes());
            }
            return buffer.ToArray();
        }

        public override string ToString()
        {
            return Encoding.ASCII.GetString(ToBytes());
        }
    }
}
