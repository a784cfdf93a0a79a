/*
 * Values are ASCII '0' and '2', matching GpeConstants' HDR_MESSAGE_ID constants.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Message
{
    public enum MessageId
    {
		Standard = 0x30,
		DeviceMessage = 0x32
    }
}
