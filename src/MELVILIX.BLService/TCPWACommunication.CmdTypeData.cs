using MELVILIX.BLCommand;

namespace MELVILIX.BLService;

public partial class TCPWACommunication
{
	/// <summary>
	/// TCP设备命令类型数据编码,输入设备索引
	/// </summary>
	public class TCPDeviceCmdTypeData
	{
		/// <summary>
		/// 创建数据块偏移数据：16位，高字节在前
		/// </summary>
		public static byte[] CreateDataMasterData(int nOffset)
		{
			return new byte[] { (byte)(nOffset >> 8), (byte)(nOffset & 0xFF) };
		}
		///<summary>
		/// 创建查找参数数据
		/// <r>00 00</r>
		/// </summary>
		public static byte[] CreateFindData()
		{
			// This is two zero bytes, which matches SystemFindDeviceStatus.FindOn. Byte order does
			// not matter for zero.
			return BitConverter.GetBytes((ushort)0);
		}
		/// <summary>
		/// 创建高通滤波器频率数据
		/// </summary>
		/// <param name="frequency">频率值(范围20-140Hz，0不校验)</param>
		/// <returns>高通滤波器频率命令字节数据</returns>
		public static byte[] CreateHpfData(int frequency)
		{
			// 如果频率不为0，则进行范围校验
			if (frequency != 0 && (frequency < 20 || frequency > 140))
			{
				// 0 skips the range check and is sent as 0x0000. Any other value must lie in
				// 20..140, otherwise this throws before any bytes are built.
				throw new ArgumentOutOfRangeException("frequency", "频率值必须在20-140Hz范围内");
			}

			// 创建字节数组并按高低位排列（大端序）
			byte[] frequencyBytes = BitConverter.GetBytes((ushort)frequency);
        
			// 确保按高字节在前的顺序排列
			if (BitConverter.IsLittleEndian)
			{
				// The value is sent big-endian whatever the host byte order is. For example, 100
				// Hz becomes {0x00, 0x64}.
				Array.Reverse(frequencyBytes);
			}
        
			return frequencyBytes;
		}
		/// <summary>
		/// 创建低通滤波器频率数据
		/// </summary>
		/// <param name="frequency">频率值(范围20-140Hz，0不校验)</param>
		/// <returns>低通滤波器频率命令字节数据</returns>
		public static byte[] CreateLpfData(int frequency)
		{
			// 如果频率不为0，则进行范围校验
			if (frequency != 0 && (frequency < 20 || frequency > 140))
			{
				// The rule is the same as for the high-pass filter: 0 skips the check, otherwise
				// the value must lie in 20..140.
				throw new ArgumentOutOfRangeException("frequency", "频率值必须在20-140Hz范围内");
			}

			// 创建字节数组并按高低位排列（大端序）
			byte[] frequencyBytes = BitConverter.GetBytes((ushort)frequency);
        
			// 确保按高字节在前的顺序排列
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(frequencyBytes);
			}
        
			return frequencyBytes;
		}
		/// <summary>
		/// 根据滤波类型Id创建EQ频段滤波器类型数据
		/// </summary>
		/// <param name="nBandTypeId">滤波类型Id</param>
		/// <returns>对应的EqBandFilterType字节数据</returns>
		public static byte[] CreateEqBandFilterTypeData(int nBandTypeId)
		    {
		    	// An unknown index falls back to Parametric instead of throwing.
		    	EqBandFilterType bindType = GetFilterTypeByBindType(nBandTypeId);
		    	// 直接转换为字节
		    	return new byte[] { (byte)(bindType) };
		    }
		/// <summary>
		/// 根据类型Id 查找对应的滤波类型
		/// </summary>
		/// <param name="nBindTypeId"></param>
		/// <returns></returns>
		private static EqBandFilterType GetFilterTypeByBindType(int nBindTypeId)
		{
			// UI index to protocol code: 0 = 0x02, 1 = 0x04, 2 = 0x05, 3 = 0x0A, 4 = 0x0B, 5 =
			// 0x41. This must stay the inverse of ConvertFromProtocolEqType.
			switch (nBindTypeId)
			{
				case 0:
					return EqBandFilterType.Parametric;
				case 1:
					return EqBandFilterType.LowShelfWithQ;
				case 2:
					return EqBandFilterType.HighShelfWithQ;
				case 3:
					return EqBandFilterType.ButterworthLowPass6dB;
				case 4:
					return EqBandFilterType.ButterworthHighPass6dB;
				case 5:
					return EqBandFilterType.Notch;
				default:
					return EqBandFilterType.Parametric; // 默认返回Parametric
			}
		}
		/// <summary>
		/// 将协议中的滤波器类型值转换为BindEQ索引
		/// </summary>
		/// <param name="protocolFilterType">协议中的滤波器类型值</param>
		/// <returns>BindEQ索引值</returns>
		public static int ConvertFromProtocolEqType(byte protocolFilterType)
		{
			// Inverse of GetFilterTypeByBindType. An unrecognised code maps to 0 (Parametric), so
			// round trips of unknown codes are lossy.
			switch (protocolFilterType)
			{
				case 0x02: // 参量
					return 0;
				case 0x04: // 低切带Q值
					return 1;
				case 0x05: // 高切带Q值
					return 2;
				case 0x0A: // 巴特沃斯低通 6dB
					return 3;
				case 0x0B: // 巴特沃斯高通 6dB
					return 4;
				case 0x41: // 陷波
					return 5;
				default:
					return 0; // 默认值处理
			}
		}
		/// <summary>
		/// 根据EQ命令判断对应于trans.json中的入口
		/// </summary>
		/// <param name="command">EQ绑定滤波器命令</param>
		/// <returns>转换映射对应的Map中的键</returns>
		/// <exception cref="ArgumentException">当传入未知命令时抛出异常</exception>
		public static string GetEqTransMapKey(EQBindFilterCommand command)
		{
			// The returned strings are lookup keys. Note that QFactor maps to "Q" and Boost maps
			// to "Gain", so these do not follow the enum names.
			switch (command)
			{
				case EQBindFilterCommand.EQBindFilterCmdDisableClick:
					return "State";
            
				case EQBindFilterCommand.EQBindFilterCmdFilterClick:
					return "FilterType";
            
				case EQBindFilterCommand.EQBindFilterCmdFreqSet:
					return "Frequency";
            
				case EQBindFilterCommand.EQBindFilterCmdQValueSet:
					return "Q";
            
				case EQBindFilterCommand.EQBindFilterCmdSlopefilterClick:
					return "Slope";
            
				case EQBindFilterCommand.EQBindFilterCmdGainSet:
					return "Gain";
            
				default:
					throw new ArgumentException("Unknown EQBindFilterCommand", nameof(command));
			}
		}
		/// <summary>
		/// 根据频段类型和索引获取对应的命令值
		/// </summary>
		/// <param name="bindType">频段类型(如State、FilterType等)</param>
		/// <param name="nPointIndex">频段索引</param>
		/// <returns>对应的命令字节值</returns>
		public static byte GetEqBandCmdFromIndex(EQBindFilterCommand bindType, int nPointIndex)
		{
		    switch (bindType)
		    {
			    case EQBindFilterCommand.EQBindFilterCmdDisableClick:
			       // The bases are the OutputCmdType codes for band 1. Index 0 is band 1, so index 3
			       // with Boost gives 0x45, which is EqBand4Boost. These bases do not match
			       // InputCmdType.
			       return (byte)((byte)OutputCmdType.EqBand1State + nPointIndex);
			    case EQBindFilterCommand.EQBindFilterCmdFilterClick:
			       return (byte)((byte)OutputCmdType.EqBand1FilterType + nPointIndex);
			    case EQBindFilterCommand.EQBindFilterCmdFreqSet:
			       return (byte)((byte)OutputCmdType.EqBand1Frequency + nPointIndex);
			    case EQBindFilterCommand.EQBindFilterCmdQValueSet:
			       return (byte)((byte)OutputCmdType.EqBand1Q + nPointIndex);
			    case EQBindFilterCommand.EQBindFilterCmdSlopefilterClick:
			       return (byte)((byte)OutputCmdType.EqBand1Slope + nPointIndex);
			    case EQBindFilterCommand.EQBindFilterCmdGainSet:
			       return (byte)((byte)OutputCmdType.EqBand1Boost + nPointIndex);
			    default:
				    throw new ArgumentException($"Unsupported bind type: {bindType}");
		    }
		}
		
		/***********************  EQ频段频率数据  ***********************/
		/// <summary>
		/// 创建EQ频段频率数据
		/// </summary>
		/// <param name="frequency">频率值(20-20000Hz)</param>
		/// <returns>EQ频段频率数据字节数组</returns>
		public static byte[] CreateEQBandFrequencyData(int frequency)
		{
		    // 将频率转换为高低字节排列的16位整数
		    byte[] frequencyBytes = BitConverter.GetBytes((ushort)frequency);
		    
		    // 确保按高字节在前的顺序排列
		    if (BitConverter.IsLittleEndian)
		    {
		        // A 16-bit big-endian value, for example 1000 Hz becomes {0x03, 0xE8}. Values
		        // above 65535 wrap in the ushort cast because no range check is made here.
		        Array.Reverse(frequencyBytes);
		    }
		    
		    return frequencyBytes;
		}

		/***********************  EQ频段Q值数据  ***********************/
		/// <summary>
		/// 创建EQ频段Q值数据
		/// </summary>
		/// <param name="dQ">Q值(0.01-30.00)</param>
		/// <returns>EQ频段Q值数据字节数组</returns>
		public static byte[] CreateEQBandQData(double dQ)
		{
		    // 将Q值约束在有效范围内并放大100倍
		    dQ = Math.Max(0.01, Math.Min(30.00, dQ));
		    // The value is clamped to 0.01..30.00 and scaled by 100 with rounding. For example,
		    // 0.707 gives 71, 1.15 gives 115 and 30.0 gives 3000.
		    ushort qValue = (ushort)Math.Round(dQ * 100, MidpointRounding.AwayFromZero);
		    
		    // 转换为高低字节排列的16位整数
		    byte[] qBytes = BitConverter.GetBytes(qValue);
		    
		    // 确保按高字节在前的顺序排列
		    if (BitConverter.IsLittleEndian)
		    {
		        Array.Reverse(qBytes);
		    }
		    
		    return qBytes;
		}
		
		/***********************  EQ频段斜率数据  ***********************/
		/// <summary>
		/// 创建EQ频段斜率数据
		/// </summary>
		/// <param name="nSlope">斜率值(0-3)</param>
		/// <returns>EQ频段斜率数据字节数组</returns>
		public static byte[] CreateEQBandSlopeData(int nSlope)
		{
		    // 斜率值范围0-3，对应协议中的斜率值1-4
		    return new byte[] { (byte)(nSlope + 1) };
		}
		
		/***********************  EQ频段增益数据  ***********************/
		/// <summary>
		/// 创建EQ频段增益数据
		/// </summary>
		/// <param name="dGain">增益值(-15.0-15.0)</param>
		/// <returns>EQ频段增益数据字节数组</returns>
		public static byte[] CreateEQBandBoostData(double dGain)
		{
		    // 增益值范围-15.0~+15.0dB，编码为(增益+100)×10，高字节在前
		    dGain = Math.Max(-15.0, Math.Min(15.0, dGain));
		    // The +100 offset keeps the value positive across the clamped range. For example, -15
		    // gives 850, 0 gives 1000, and 3.5 gives 1035, which is {0x04, 0x0B}.
		    ushort gainValue = (ushort)((dGain + 100) * 10);
		    
		    return new byte[] {(byte)(gainValue >> 8), (byte)(gainValue & 0xFF)};
		}
	}
}
