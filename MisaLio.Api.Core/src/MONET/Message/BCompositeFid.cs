using MisaLio.Api.Core.Services.Terminal.MONET.Common;
using MisaLio.Api.Core.Services.Terminal.MONET.Extensions;
using System.Collections.Generic;
using System.Text;

namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    /// <summary>
    /// A fid that holds other fids. It is serialized as its own id followed by each sub-fid, with
    /// GS placed before every sub-fid.
    /// </summary>
    public class BCompositeFid : BFid
    {
        List<BFid> subFids;
        public BCompositeFid(byte id, List<BFid> subFids = null)
            : base(id)
        {
            // A null list is replaced with an empty one, so AddFid and ToBytes can always use the
            // list.
            this.subFids = subFids ?? new List<BFid>();
        }
        public void AddFid(BFid fid)
        {
            subFids.Add(fid);
        }
        /// <summary>
        /// Returns the first sub-fid with the given id, or null if none match.
        /// </summary>
        public BFid GetFid(byte id)
        {
            foreach (var fid in subFids)
                if (fid.Id == id)
                    return fid;
            return null;
        }
        public override byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(Id);
            foreach (var fid in subFids)
            {
                bytes.Add(BConstants.MSG_GS);
                bytes.AddRange(fid.ToBytes());
            }
            return bytes.ToArray();
        }
        public override string ToString()
        {
            return Encoding.ASCII.GetString(ToBytes());
        }
    }
}
