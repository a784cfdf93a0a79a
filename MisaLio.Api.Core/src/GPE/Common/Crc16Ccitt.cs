namespace MisaLio.Api.Core.Services.Terminal.GPE.Common
{
	/// <summary>
	/// CRC-16/CCITT: polynomial 0x1021, initial value 0x0000, no reflection and no final XOR.
	/// "123456789" gives 0x31C3, and empty data gives 0x0000.
	/// </summary>
	public static class Crc16Ccitt
	{
		private const ushort POLYNOMIAL = 0x1021;

		public static ushort Compute(byte[] data)
		{
			ushort crc = 0x0000;
			foreach (byte item in data)
			{
				crc ^= (ushort)(item << 8);
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ POLYNOMIAL) : (ushort)(crc << 1);
				}
			}
			return crc;
		}
	}
}
