/*
 * B is 0x42, ASCII 'B', which equals GpeConstants.HDR_PROTOCOL_ID_B.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    public enum ProtocolId
    {
		B = 0x42
	}
}
