using System.Text.RegularExpressions;

namespace MELVILIX.BLService;

public class FirmwareParser
{
	/// <summary>
	/// 升级阶段 C# TCP/IP设备升级管理器
	/// </summary>
	public enum TCPDeviceUpdateStep
	{
		/// <summary>
		/// Steps of the TCP upgrade sequence in order. Do not reorder or renumber them, because the
		/// numeric values are the step identity.
		/// </summary>
		LOADING = 0,
		IDE = 1,
		FirmwareUpload = 2,			// 固件文件上传
		StartUpgrade = 3,			// 点击开始升级
		StartUpgradeING = 4,			// 开始升级中
		StartUpgradeACK = 5,		// 开始升级是否等待ACK
		StartUpgradeAgain = 6,		// 开始升级再次收到ACK

		/// <summary>
		/// The start frame is sent only after the StartUpgrade ACK exchange has finished.
		/// </summary>
		SendStartFrame = 7,			// 固件文件开始帧
		SendStartFrameFinish = 8,	// 发送开始帧完毕

		SendData = 9,				// 发送数据中
		SendDataEND = 10,			//发送数据完毕
		SendDataFINISH = 11,		// 再次收到ACK，数据发送完毕

		/// <summary>
		/// 0x04, the same value as FirmwareFileSendEndStatus.EOT, is sent once all data packets are
		/// out and before the end frame.
		/// </summary>
		SendEOT = 12,				// 发送EOT

		SendEndFrame = 13,			// 发送结束帧
		SendEndFrameFinish = 14,	// 发送结束帧完毕

		/// <summary>
		///  升级完成
		/// </summary>
		UpgradeComplete = 15,   // 升级完成

		/// <summary>
		///  升级已取消
		/// </summary>
		UpgradeCancel = 16,      // 升级取消

		/// <summary>
		/// 数据错误
		/// </summary>
		DataError = 17          // 数据错误
	}
	
	/// <summary>
	/// 固件文件信息类
	/// </summary>
	public class FirmwareInfo
	{
		/// <summary>
		/// 文件名称
		/// </summary>
		public string FileName { get; set; }
		
		/// <summary>
		/// 设备型号
		/// </summary>
		public string Model { get; set; }
		
		/// <summary>
		/// 固件版本
		/// </summary>
		public string Version { get; set; }
		
		/// <summary>
		/// 构建日期
		/// </summary>
		public string Date { get; set; }
		
		/// <summary>
		/// 发布阶段
		/// </summary>
		public string Stage { get; set; }
		
		/// <summary>
		/// 固件二进制数据
		/// </summary>
		public byte[] FileData { get; set; }
		
		/// <summary>
		/// 文件大小（字节）
		/// </summary>
		public long FileSize { get; set; }
		
		/// <summary>
		/// 重写ToString方法返回固件信息
		/// </summary>
		public override string ToString()
		{
			// Used for display only. FileName, FileSize and FileData are not included.
			return $"固件信息: {Model} - 版本:{Version} - 日期:{Date} - 阶段:{Stage}";
		}
	}

	/// <summary>
	/// 解析固件文件路径 bin文件
	/// </summary>
	/// <param name="filePath"></param>
	/// <returns></returns>
	/// <exception cref="FileNotFoundException"></exception>
	public static FirmwareInfo ParseFirmwareFile(string filePath)
	{
		// 检查文件是否存在
		if (!System.IO.File.Exists(filePath))
		{
			// The existence check only gives a clearer error. The file can still vanish before
			// ReadAllBytes runs, which then throws its own IO exception.
			throw new System.IO.FileNotFoundException("固件文件不存在", filePath);
		}

		// 获取文件名
		string fileName = System.IO.Path.GetFileName(filePath);
		
		// 获取文件信息
		System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
		
		// 读取文件数据
		byte[] fileData = System.IO.File.ReadAllBytes(filePath);
		
		// 创建并填充固件信息对象
		FirmwareInfo firmwareInfo = new FirmwareInfo
		{
			FileName = fileName,
			FileData = fileData,
			FileSize = fileInfo.Length
		};
		
		// 从文件名解析固件信息
		// 标准格式: [机型]_Ver[版本号]_[日期]_[发布阶段]
		ParseFirmwareFileName(fileName, firmwareInfo);
		
		// Model, Version, Date and Stage are always filled after this call, either parsed from the
		// name or set to a placeholder text.
		return firmwareInfo;
	}

	/// <summary>
	/// 从文件名解析固件信息
	/// </summary>
	/// <param name="fileName">固件文件名</param>
	/// <param name="firmwareInfo">要填充的固件信息对象</param>
	private static void ParseFirmwareFileName(string fileName, FirmwareInfo firmwareInfo)
	{
		// 标准格式: [机型]_Ver[版本号]_[日期]_[发布阶段]
		try
		{
			// 尝试匹配标准格式
			string pattern = @"^([A-Za-z0-9]+)_Ver([0-9\.]+)_([0-9]{8})_([A-Za-z]+)";
			// The pattern is anchored at the start but not at the end, so any extension or suffix
			// after the stage is ignored. "L208A_Ver1.2.3_20240101_Beta.bin" gives Model "L208A",
			// Version "1.2.3", Date "20240101" and Stage "Beta".
			Match match = Regex.Match(fileName, pattern);
			
			// When the match succeeds there are always five groups (the whole match plus four
			// captures), so the count test is only defensive.
			if (match.Success && match.Groups.Count >= 5)
			{
				firmwareInfo.Model = match.Groups[1].Value;
				firmwareInfo.Version = match.Groups[2].Value;
				firmwareInfo.Date = match.Groups[3].Value;
				firmwareInfo.Stage = match.Groups[4].Value;
			}
			else
			{
				// 最简化解析，只提取可能的信息
				string[] parts = fileName.Split('_');
				// Fallback path. Each field is searched for on its own, so a name with a partly
				// correct layout still yields whatever fields can be found.
				if (parts.Length >= 3)
				{
					firmwareInfo.Model = parts[0];
					
					// 尝试提取版本号
					Match versionMatch = Regex.Match(fileName, @"Ver([0-9\.]+)");
					if (versionMatch.Success)
						firmwareInfo.Version = versionMatch.Groups[1].Value;
					else
						firmwareInfo.Version = "未知";
						
					// 尝试提取日期
					Match dateMatch = Regex.Match(fileName, @"[_\-]([0-9]{8})[_\-]");
					// The eight-digit date must sit between '_' or '-' on both sides. A date at
					// the very end of the name is not found.
					if (dateMatch.Success)
						firmwareInfo.Date = dateMatch.Groups[1].Value;
					else
						firmwareInfo.Date = "未知";
						
					// 尝试提取阶段
					Match stageMatch = Regex.Match(fileName, @"[_\-](Alpha|Beta|Release|RC)[_\-\.]", RegexOptions.IgnoreCase);
					// The stage must be followed by '_', '-' or '.', so a trailing ".bin" is
					// enough to match. The value keeps the casing used in the file name.
					if (stageMatch.Success)
						firmwareInfo.Stage = stageMatch.Groups[1].Value;
					else
						firmwareInfo.Stage = "未知";
				}
				else
				{
					// 完全无法解析
					firmwareInfo.Model = fileName;
					firmwareInfo.Version = "未知";
					firmwareInfo.Date = "未知";
					firmwareInfo.Stage = "未知";
				}
			}
		}
		catch (Exception)
		{
			// 解析出错，设置为默认值
			firmwareInfo.Model = fileName;
			// Any exception while parsing leaves this marker text instead of the "unknown" text
			// used when nothing matches, so the two cases stay distinguishable.
			firmwareInfo.Version = "解析失败";
			firmwareInfo.Date = "解析失败";
			firmwareInfo.Stage = "解析失败";
		}
	}
	/// <summary>
	/// 根据固件文件计算升级时的长度 文件总长度 - 固件数据长度
	/// </summary>
	/// <param name="fileData">文件二进制数据</param>
	/// <returns>长度的4个字节（低位在前）</returns>
	public static byte[] CalculateAlignedFirmwareSize(byte[] fileData)
	{
		// The file must hold at least 4 bytes because bytes 2 and 3 carry a big-endian length
		// field.
		if (fileData == null || fileData.Length < 4)
			throw new ArgumentException("固件文件数据无效或长度不足");

		// 从第3、4字节获取固件数据长度（大端模式）
		int firmwareDataLength = (fileData[2] << 8) | fileData[3];

		// 文件总长度 - 固件数据长度

		int total_data_len = fileData.Length - firmwareDataLength;

		// The result is little-endian. For a 5000-byte file whose bytes 2..3 are 0x00 0x64 (100),
		// the length is 4900 = 0x1324, giving {0x24, 0x13, 0x00, 0x00}.
		byte low_data_len1 =  (byte)(total_data_len & 0xFF);
		byte low_data_len2 = (byte)((total_data_len >> 8) & 0xFF);
		byte low_data_len3 = (byte)((total_data_len >> 16) & 0xFF);
		byte low_data_len4 = (byte)((total_data_len >> 24) & 0xFF);

		// 返回4个字节的长度数据（低位在前）
		return new byte[] { low_data_len1, low_data_len2, low_data_len3, low_data_len4 };
	}
	
	/// <summary>
	/// 根据固件文件，计算出一共需要发送多少个数据包
	/// </summary>
	/// <param name="fileData">文件二进制数据</param>
	/// <returns>需要发送的数据包总数</returns>
	public static int SplitPacketCount(byte[] fileData)
	{
		// This reads the same header field as CalculateAlignedFirmwareSize, so both methods agree
		// on the payload length.
		if (fileData == null || fileData.Length < 4)
			throw new ArgumentException("固件文件数据无效或长度不足");

		// 从第3、4字节获取固件数据长度（大端模式）
		int firmwareDataLength = (fileData[2] << 8) | fileData[3];

		// total_data_len：(文件总长度 - 固件数据长度) / 1024，向上取整，×1024

		int totalDataLen = (int)Math.Ceiling((fileData.Length - firmwareDataLength) / 1024.0) * 1024;

		// 每1024个字节作为一个数据包
		int packetSize = 1024;
		
		// 返回总包数
		return totalDataLen / packetSize;
	}
	
	/// <summary>
	/// CRC16-Modbus校验
	/// </summary>
	public static byte[] Crc16Modbus(byte[] data)
	{
	    // CRC-16/Modbus: initial value 0xFFFF, reflected polynomial 0xA001, least significant bit
	    // first.
	    ushort crc = 0xFFFF;
	    foreach (var b in data)
	    {
	        // Only the low byte of crc is XORed, which is what the reflected algorithm requires.
	        crc ^= b;
	        for (int i = 0; i < 8; i++)
	        {
	            if ((crc & 0x0001) != 0)
	            {
	                crc >>= 1;
	                crc ^= 0xA001;
	            }
	            else
	            {
	                crc >>= 1;
	            }
	        }
	    }
		
	    // 高字节在前
	    return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xFF) };
	}
}
