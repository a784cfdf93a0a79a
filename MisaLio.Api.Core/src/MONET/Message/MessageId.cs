/*
 * Values are ASCII '0' to '4'; request codes are odd and response codes are even.
 */
namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public enum MessageId
    {
		Activity                = 0x30,
		TransactionRequest= 0x31,
		TrasnsactionResponse = 0x32,
		TicketRequest           = 0x33,
		TicketResponse = 0x34
    }
}
