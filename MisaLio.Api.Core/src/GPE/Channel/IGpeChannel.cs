/*
 * Byte-link contract: call Open first, then Write and a timed Read, then Close.
 */
namespace MisaLio.Api.Core.Services.Terminal.GPE.Channel
{
  public interface IGpeChannel
  {
    void Open();
    byte[] Read(int timeout);
    void Write(byte[] buffer);
    void Close();
  }
}
