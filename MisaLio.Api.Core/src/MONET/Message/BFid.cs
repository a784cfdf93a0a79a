/*
 * Base for every fid: a one-byte id plus its own byte serialization.
 */
namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public abstract class BFid
    {
        public byte Id { get; }
        public BFid(byte id)
        {
            Id = id;
        }
        public abstract byte[] ToBytes();
    }
}
