/*
 * Each member is a single bit, so members combine with OR: Sign | Token = 1025.
 */
namespace MisaLio.Api.Core.Services.Terminal.MONET.Message
{
    public enum Flags
    {
		Sign = 1,
		Ticket = 2,
		ExtendProgress = (1 << 9),
		Token = (1 << 10),
		OfflineData = (1 << 11),
		UserId = (1 << 12),
		KeepAlive = (1 << 13),
		SplitSale = (1 << 14),
		Confirm = (1 << 15)
    }
}
