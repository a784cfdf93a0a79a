/*
 * Holds the host and port that the channel connects to on Open.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Channel
{
	public class GpeChannelConfiguration
	{
		public string RemoteAddress { get; set; }
		
		public int RemotePort { get; set; }
	}
}
