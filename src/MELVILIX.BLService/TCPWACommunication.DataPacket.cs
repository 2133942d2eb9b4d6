namespace MELVILIX.BLService;

public partial class TCPWACommunication
{
	/// <summary>
	/// 通讯协议的数据结构定义
	/// </summary>
	public class DYDataPacket
	{
		/// <summary>
		/// 数据包的起始标志字节(SOF)
		/// </summary>
		public const byte SOF = 0x44; // 68
		
		/// <summary>
		/// 数据包的结束标志字节(EOF)
		/// </summary>
		public const byte EOF = 0x59; // 89
		
		/// <summary>
		/// 数据包最大数据长度
		/// </summary>
		public const int MAX_DATA_LENGTH = 255; // LEN is one byte
		
		/// <summary>
		/// 数据包最小数据长度 (SOF + DEVICE_ID(2) + FC + AC + LEN + CRC + EOF = 8字节)
		/// </summary>
		public const int MIN_PACKAGE_LENGTH = 8;
		
		/// <summary>
		/// 设备ID高位位置（数据包中的索引）
		/// </summary>
		public const int DEVICE_ID_HIGH_POSITION = 1;
		
		/// <summary>
		/// 设备ID低位位置（数据包中的索引）
		/// </summary>
		public const int DEVICE_ID_LOW_POSITION = 2;
		
		/// <summary>
		/// 功能码位置（数据包中的索引）
		/// </summary>
		public const int FC_POSITION = 3;
		
		/// <summary>
		/// 地址码位置（数据包中的索引）
		/// </summary>
		public const int AC_POSITION = 4;
		
		/// <summary>
		/// 数据长度位置（数据包中的索引）
		/// </summary>
		public const int DATA_LENGTH_POSITION = 5;
		
		/// <summary>
		/// 数据起始位置（数据包中的索引）
		/// </summary>
		public const int DATA_START_POSITION = 6;
		
		/// <summary>
		/// 功能码
		/// </summary>
		public byte FunctionCode { get; set; }

		/// <summary>
		/// 地址码	
		/// </summary>
		public byte AddressCode { get; set; }
		
		/// <summary>
		/// 设备ID（设备的唯一索引ID）
		/// </summary>
		public ushort DeviceId { get; set; }
		
		/// <summary>
		/// 数据部分（命令参数或数据内容）
		/// </summary>
		public byte[] Data { get; set; }
	}

	/// <summary>
	/// 通讯协议数据构建器
	/// </summary>
	public static class DYDataPacketBuilder
	{
		/*************************  设备控制数据包  *************************/
		/// <summary>
		/// 创建设备控制数据包
		/// </summary>
		/// <param name="deviceId">设备ID，设备网络ID</param>
		/// <param name="functionCode">功能码</param>
		/// <param name="addressCode">地址码</param>
		/// <param name="data">数据部分</param>
		/// <returns>完整的设备控制数据包</returns>
		public static byte[] CreateDeviceControlPacket(ushort deviceId, byte functionCode, byte addressCode, byte[] data = null)
		{
			// 数据部分长度处理
			if (data == null) data = new byte[0];
			// Data bytes are copied as given. The length byte at position 5 holds data.Length, so
			// no more than 255 bytes fit.
			if (data.Length > DYDataPacket.MAX_DATA_LENGTH) throw new ArgumentException($"数据长度不能超过 {DYDataPacket.MAX_DATA_LENGTH} 字节");
			// 数据长度
			byte dataLength = (byte)data.Length;
			// 数据包总长度
			int totalLength = DYDataPacket.MIN_PACKAGE_LENGTH + data.Length;
			// 创建数据包
			byte[] packet = new byte[totalLength];
			// 设置数据包
			packet[0] = DYDataPacket.SOF;
			// The frame layout is: SOF, device ID high, device ID low, FC, AC, LEN, data, CRC,
			// EOF. With no data the frame is 8 bytes.
			packet[DYDataPacket.DEVICE_ID_HIGH_POSITION] = (byte)(deviceId >> 8);     // DEVICE_ID 高位
			packet[DYDataPacket.DEVICE_ID_LOW_POSITION] = (byte)(deviceId & 0xFF);   // DEVICE_ID 低位
			packet[DYDataPacket.FC_POSITION] = functionCode;
			packet[DYDataPacket.AC_POSITION] = addressCode;
			packet[DYDataPacket.DATA_LENGTH_POSITION] = dataLength;
			// 添加数据部分内容
			if(data.Length > 0)
				Array.Copy(data, 0, packet, DYDataPacket.DATA_START_POSITION, data.Length);
			// 计算CRC校验值,从DEVICE_ID到DATA部分数据
			// The CRC covers positions 1 through 5 plus the data, so everything between SOF and
			// the CRC byte. SOF, CRC and EOF are excluded.
			int checkDataLength = 5 + data.Length;
			byte[] calculateCRCData = new byte[checkDataLength];
			Array.Copy(packet, DYDataPacket.DEVICE_ID_HIGH_POSITION, calculateCRCData, 0, checkDataLength);
			byte crc = CalculateCRC8(calculateCRCData);
			// 添加CRC和帧尾
			packet[DYDataPacket.DATA_START_POSITION + data.Length] = crc;
			// EOF is always the last byte, directly after the CRC at index 6 + data.Length.
			packet[totalLength - 1] = DYDataPacket.EOF;
			return packet;
		}


		/*************************  CRC8校验方法  *************************/
		/// <summary>
		/// 计算CRC8校验值
		/// </summary>
		/// <param name="data">要校验的数据</param>
		/// <returns>CRC8校验值</returns>
		public static byte CalculateCRC8(byte[] data)
		{
			// This is the same CRC-8 as CalculateInfo.CalculateCheckCRC8 (polynomial 0x07, initial
			// value 0). An empty array returns 0.
			byte crc = 0;
			foreach (byte b in data)
			{
				crc ^= b;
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
}
