/*
 * Computes a one-byte CRC over a slice of an array, shifting each byte in most significant bit
 * first with polynomial 0x07 and a starting value of zero.
 */
namespace MELVILIX.BLService;

public class CalculateInfo
{
	/// <summary>
	/// 计算CRC8校验值
	/// </summary>
	/// <param name="data">要校验的数据</param>
	/// <param name="startIndex">起始索引</param>
	/// <param name="length">数据长度（0表示至数组末尾）</param>
	/// <returns>CRC8校验值</returns>
	public static byte CalculateCheckCRC8(byte[] data, int startIndex = 0, int length = 0)
	{
		// Zero means the slice runs from startIndex to the end of the array.
		if (length == 0)
		{
			length = data.Length - startIndex;
		}
		
		byte crc = 0;
		for (int i = startIndex; i < startIndex + length; i++)
		{
			crc ^= data[i];
			for (int bitPosition = 0; bitPosition < 8; bitPosition++)
			{
				if ((crc & 0x80) != 0)
				{
					crc = (byte)((crc << 1) ^ 0x07);
				}
				else
				{
					crc <<= 1;
				}
			}
		}
		return crc;
	}
}
