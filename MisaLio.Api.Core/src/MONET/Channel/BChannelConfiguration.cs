/*
 * Plain holder for a remote address and its port.
 */
namespace MisaLio.Api.Core.Services.Terminal.MONET.Channel
{
    public class BChannelConfiguration
    {
        public string RemoteAddress { get; set; }
        public int RemotePort { get; set; }
    }
}
