/*
 * The same open, write, timed-read and close contract as IGpeChannel, used for MONET links.
 */
namespace MisaLio.Api.Core.Services.Terminal.MONET.Channel
{
  public interface BIChannel
  {
    void Open();
    byte[] Read(int timeout);
    void Write(byte[] buffer);
    void Close();
  }
}
