/*
 * Values are the ASCII letters the names show: 0x42 is 'B' and 0x4E is 'N'.
 */
namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public enum ProtocolId
    {
		B = 0x42,
		N = 0x4E
	}
}
