namespace MELVILIX.BLService;

public partial class TCPWACommunication
{
	/***********************  协议定义  ***********************/

		#region 1.1 设备连接命令
		/// <summary>
		/// 设备连接命令类型
		/// </summary>
		public enum DeviceConnCmdType : byte
		{
			/// <summary>
			/// 权限呼叫 [0] (PC → 设备)
			/// </summary>
			Call = 0,
			/// <summary>
			/// 权限呼叫响应 [1] (设备 → PC)
			/// </summary>
			CallReply = 1,
			/// <summary>
			/// 设备已连接 [2] (PC → 设备)
			/// </summary>
			Connect = 2,
			/// <summary>
			/// 设备定位 [3] Locate (PC → 设备)
			/// </summary>
			Locate = 3,
			///<summary>
			///	定位响应 [4]
			///	LocateReply (设备 → PC)
			/// </summary>
			LocateReply = 4,
		}

		/// <summary>
		/// 连接状态值定义
		/// </summary>
		public enum ConnectStatus : byte
		{
			/// <summary>
			/// 连接断开 0x00
			/// </summary>
			Disconnected = 0x00,
			/// <summary>
			/// 连接成功 0xFF
			/// </summary>
			Connected = 0xFF
		}

		/// <summary>
		/// 定位状态值定义
		/// </summary>
		public enum LocateStatus : byte
		{
			/// <summary>
			/// 设备定位 0xFF
			/// </summary>
			Located = 0xFF
		}

		/// <summary>
		/// 确认回复状态值定义
		/// </summary>
		public enum AcknowledgeReplyStatus : byte
		{
			/// <summary>
			/// 正常确认 [0x06]
			/// </summary>
			ACK = 0x06,
			/// <summary>
			/// 错误回复 [0x15]
			/// </summary>
			NAK = 0x15,
			/// <summary>
			/// 握手信号 [0x43]
			/// </summary>
			HandShake = 0x43
		}
		#endregion

	#region 1.2 设备同步命令
	/// <summary>
	/// 设备参数同步命令类型
	/// </summary>
	public enum DeviceSynchCmdType : byte
	{
		/// <summary>
		/// 同步开始命令：PC → 设备，启动设备参数同步流程。 [0x11]
		/// </summary>
		SyncStart = 0x11,
		
		/// <summary>
		/// 同步开始响应：设备 → PC，设备返回同步开始响应，准备开始接收数据。 [0x12]
		/// </summary>
		SyncStartReply = 0x12,
		
		/// <summary>
		/// 同步数据包：PC → 设备，发送设备参数数据包。 [0x13]
		/// </summary>
		SyncPacket = 0x13,
		
		/// <summary>
		/// 同步结束命令：PC → 设备，标记设备参数同步完成，设备应响应 ACK。 [0x14]
		/// </summary>
		SyncEnd = 0x14,

		/// <summary>
		/// 确认回复：设备 → PC，设备返回操作确认回复。 [0x15]
		/// </summary>
		SyncAck = 0x15
	}

	/// <summary>
	/// 同步开始状态值定义
	/// </summary>
	public enum SyncStartStatus : byte
	{
		/// <summary>
		/// 开始同步 (0xFF)
		/// </summary>
		Start = 0xFF
	}

	/// <summary>
	/// 同步确认状态值定义
	/// </summary>
	public enum SyncAckStatus : byte
	{
		/// <summary>
		/// 确认失败 (0x00)
		/// </summary>
		AckFail = 0x00,
		/// <summary>
		/// 确认成功 (0xFF)
		/// </summary>
		AckSuccess = 0xFF
	}
	#endregion
	
	#region 1.3 设备同步通用状态

	// 预定义各状态的字节值（确保设备端和PC端一致）
	/// <summary>
	/// 静音状态定义
	/// </summary>
	public enum MuteStatus : byte
	{
		/// <summary>
		/// 静音 (0x00)
		/// </summary>
		Mute = 0x00,
		/// <summary>
		/// 取消静音 (0xFF)
		/// </summary>
		UnMute = 0xFF
	}

	/// <summary>
	/// 开关状态定义
	/// 强制值状态用这个
	/// </summary>
	public enum ModeSwitchStatus : byte
	{
		/// <summary>
		/// 关闭状态 (0x00)
		/// </summary>
		Off = 0x00,
		/// <summary>
		/// 开启状态 (0xFF)
		/// </summary>
		On = 0xFF
	}
	
	/// <summary>
	/// 开关状态定义
	/// 阈值状态用这个
	/// </summary>
	public enum LimitStatus : byte
	{
		/// <summary>
		/// 关闭状态 (0x00)
		/// </summary>
		Off = 0x00,
		/// <summary>
		/// 开启状态 (0xFF)
		/// </summary>
		On = 0xFF
	}

	/// <summary>
	/// 开关状态定义
	/// EQ频段状态用这个
	/// </summary>
	public enum EqBandState : byte
	{
		/// <summary>
		/// 关闭状态 (0x00)
		/// </summary>
		Off = 0x00,
		/// <summary>
		/// 开启状态 (0xFF)
		/// </summary>
		On = 0xFF
	}

	/// <summary>
	/// 开关状态定义
	/// EQ全局状态用这个
	/// </summary>
	public enum EQAllSwitchStatus : byte
	{
		/// <summary>
		/// 关闭状态 (0x00)
		/// </summary>
		Off = 0x00,
		/// <summary>
		/// 开启状态 (0xFF)
		/// </summary>
		On = 0xFF
	}
	
	/// <summary>
	/// 状态定义
	/// EQ平直状态用这个
	/// </summary>
	public enum EQFlattenStatus : byte
	{
		/// <summary>
		/// 平直 (0xAA)
		/// </summary>
		Flatten = 0xAA
	}
	
	///<summary>
	/// 状态定义
	/// 切片状态用这个
	/// </summary>
	public enum SlipStatus : byte
	{
		/// <summary>
		/// 无切片 (0x00)
		/// </summary>
		NoSlip = 0x00,
		/// <summary>
		/// 切片中 (0xFF)
		/// </summary>
		InSlip = 0xFF
	}
	
	/// <summary>
	/// 状态定义
	/// 削波状态用这个
	/// </summary>
	public enum ClipStatus : byte
	{
		/// <summary>
		/// 无削波 (0x00)
		/// </summary>
		NoClip = 0x00,
		/// <summary>
		/// 削波中 (0xFF)
		/// </summary>
		InClip = 0xFF
	}
	
	/// <summary>
	/// 极性定义
	/// </summary>
	public enum PolarityStatus : byte
	{
		/// <summary>
		/// 极性值 - 正 (0x00)
		/// </summary>
		Positive = 0x00,
		/// <summary>
		/// 极性值 - 反 (0xFF)
		/// </summary>
		Negative = 0xFF
	}
	#endregion
	#region 1.3 输入参数状态

	/// <summary>
	/// 设备输入参数命令码定义
	/// </summary>
	public enum InputCmdType : byte
	{
		/// <summary>
		/// 静音状态 [0x01]
		/// </summary>
		Mute = 0x01,

		/// <summary>
		/// 信号电平 [0x02]
		/// </summary>
		SignalLevel = 0x02,

		/// <summary>
		/// 增益 [0x03]
		/// </summary>
		Gain = 0x03,

		/// <summary>
		/// 高通滤波器类型 [0x04]
		/// </summary>
		HpfFilterType = 0x04,

		/// <summary>
		/// 高通滤波器频率 [0x05]
		/// </summary>
		HpfFrequency = 0x05,

		/// <summary>
		/// 低通滤波器类型 [0x06]
		/// </summary>
		LpfFilterType = 0x06,

		/// <summary>
		/// 低通滤波器频率 [0x07]
		/// </summary>
		LpfFrequency = 0x07,

		/// <summary>
		/// 低音滤波器类型 [0x08]
		/// </summary>
		BassFilterType = 0x08,

		/// <summary>
		/// 低音滤波器增益 [0x09]
		/// </summary>
		BassBoost = 0x09,

		/// <summary>
		/// 中音滤波器类型 [0x0A]
		/// </summary>
		MediumFilterType = 0x0A,

		/// <summary>
		/// 中音滤波器增益 [0x0B]
		/// </summary>
		MediumBoost = 0x0B,

		/// <summary>
		/// 高音滤波器类型 [0x0C]
		/// </summary>
		TrebleFilterType = 0x0C,

		/// <summary>
		/// 高音滤波器增益 [0x0D]
		/// </summary>
		TrebleBoost = 0x0D,

		/// <summary>
		/// EQ频段1状态 [0x0E]
		/// </summary>
		EqBand1State = 0x0E,
		/// <summary>
		/// EQ频段2状态 [0x0F]
		/// </summary>
		EqBand2State = 0x0F,
		/// <summary>
		/// EQ频段3状态 [0x10]
		/// </summary>
		EqBand3State = 0x10,
		/// <summary>
		/// EQ频段4状态 [0x11]
		/// </summary>
		EqBand4State = 0x11,
		/// <summary>
		/// EQ频段5状态 [0x12]
		/// </summary>
		EqBand5State = 0x12,
		/// <summary>
		/// EQ频段6状态 [0x13]
		/// </summary>
		EqBand6State = 0x13,
		/// <summary>
		/// EQ频段7状态 [0x14]
		/// </summary>
		EqBand7State = 0x14,
		/// <summary>
		/// EQ频段8状态 [0x15]
		/// </summary>
		EqBand8State = 0x15,
		/// <summary>
		/// EQ频段9状态 [0x16]
		/// </summary>
		EqBand9State = 0x16,
		/// <summary>
		/// EQ频段10状态 [0x17]
		/// </summary>
		EqBand10State = 0x17,

		/// <summary>
		/// EQ频段1滤波器类型 [0x18]
		/// </summary>
		EqBand1FilterType = 0x18,
		/// <summary>
		/// EQ频段2滤波器类型 [0x19]
		/// </summary>
		EqBand2FilterType = 0x19,
		/// <summary>
		/// EQ频段3滤波器类型 [0x1A]
		/// </summary>
		EqBand3FilterType = 0x1A,
		/// <summary>
		/// EQ频段4滤波器类型 [0x1B]
		/// </summary>
		EqBand4FilterType = 0x1B,
		/// <summary>
		/// EQ频段5滤波器类型 [0x1C]
		/// </summary>
		EqBand5FilterType = 0x1C,
		/// <summary>
		/// EQ频段6滤波器类型 [0x1D]
		/// </summary>
		EqBand6FilterType = 0x1D,
		/// <summary>
		/// EQ频段7滤波器类型 [0x1E]
		/// </summary>
		EqBand7FilterType = 0x1E,
		/// <summary>
		/// EQ频段8滤波器类型 [0x1F]
		/// </summary>
		EqBand8FilterType = 0x1F,
		/// <summary>
		/// EQ频段9滤波器类型 [0x20]
		/// </summary>
		EqBand9FilterType = 0x20,
		/// <summary>
		/// EQ频段10滤波器类型 [0x21]
		/// </summary>
		EqBand10FilterType = 0x21,

		/// <summary>
		/// EQ频段1中心频率 [0x22]
		/// </summary>
		EqBand1Frequency = 0x22,
		/// <summary>
		/// EQ频段2中心频率 [0x23]
		/// </summary>
		EqBand2Frequency = 0x23,
		/// <summary>
		/// EQ频段3中心频率 [0x24]
		/// </summary>
		EqBand3Frequency = 0x24,
		/// <summary>
		/// EQ频段4中心频率 [0x25]
		/// </summary>
		EqBand4Frequency = 0x25,
		/// <summary>
		/// EQ频段5中心频率 [0x26]
		/// </summary>
		EqBand5Frequency = 0x26,
		/// <summary>
		/// EQ频段6中心频率 [0x27]
		/// </summary>
		EqBand6Frequency = 0x27,
		/// <summary>
		/// EQ频段7中心频率 [0x28]
		/// </summary>
		EqBand7Frequency = 0x28,
		/// <summary>
		/// EQ频段8中心频率 [0x29]
		/// </summary>
		EqBand8Frequency = 0x29,
		/// <summary>
		/// EQ频段9中心频率 [0x2A]
		/// </summary>
		EqBand9Frequency = 0x2A,
		/// <summary>
		/// EQ频段10中心频率 [0x2B]
		/// </summary>
		EqBand10Frequency = 0x2B,

		/// <summary>
		/// EQ频段1Q值 [0x2C]
		/// </summary>
		EqBand1Q = 0x2C,
		/// <summary>
		/// EQ频段2Q值 [0x2D]
		/// </summary>
		EqBand2Q = 0x2D,
		/// <summary>
		/// EQ频段3Q值 [0x2E]
		/// </summary>
		EqBand3Q = 0x2E,
		/// <summary>
		/// EQ频段4Q值 [0x2F]
		/// </summary>
		EqBand4Q = 0x2F,
		/// <summary>
		/// EQ频段5Q值 [0x30]
		/// </summary>
		EqBand5Q = 0x30,
		/// <summary>
		/// EQ频段6Q值 [0x31]
		/// </summary>
		EqBand6Q = 0x31,
		/// <summary>
		/// EQ频段7Q值 [0x32]
		/// </summary>
		EqBand7Q = 0x32,
		/// <summary>
		/// EQ频段8Q值 [0x33]
		/// </summary>
		EqBand8Q = 0x33,
		/// <summary>
		/// EQ频段9Q值 [0x34]
		/// </summary>
		EqBand9Q = 0x34,
		/// <summary>
		/// EQ频段10Q值 [0x35]
		/// </summary>
		EqBand10Q = 0x35,

		/// <summary>
		/// EQ频段1滤波器斜率 [0x36]
		/// </summary>
		EqBand1Slope = 0x36,
		/// <summary>
		/// EQ频段2滤波器斜率 [0x37]
		/// </summary>
		EqBand2Slope = 0x37,
		/// <summary>
		/// EQ频段3滤波器斜率 [0x38]
		/// </summary>
		EqBand3Slope = 0x38,
		/// <summary>
		/// EQ频段4滤波器斜率 [0x39]
		/// </summary>
		EqBand4Slope = 0x39,
		/// <summary>
		/// EQ频段5滤波器斜率 [0x3A]
		/// </summary>
		EqBand5Slope = 0x3A,
		/// <summary>
		/// EQ频段6滤波器斜率 [0x3B]
		/// </summary>
		EqBand6Slope = 0x3B,
		/// <summary>
		/// EQ频段7滤波器斜率 [0x3C]
		/// </summary>
		EqBand7Slope = 0x3C,
		/// <summary>
		/// EQ频段8滤波器斜率 [0x3D]
		/// </summary>
		EqBand8Slope = 0x3D,
		/// <summary>
		/// EQ频段9滤波器斜率 [0x3E]
		/// </summary>
		EqBand9Slope = 0x3E,
		/// <summary>
		/// EQ频段10滤波器斜率 [0x3F]
		/// </summary>
		EqBand10Slope = 0x3F,

		/// <summary>
		/// EQ频段1增益 [0x40]
		/// </summary>
		EqBand1Boost = 0x40,
		/// <summary>
		/// EQ频段2增益 [0x41]
		/// </summary>
		EqBand2Boost = 0x41,
		/// <summary>
		/// EQ频段3增益 [0x42]
		/// </summary>
		EqBand3Boost = 0x42,
		/// <summary>
		/// EQ频段4增益 [0x43]
		/// </summary>
		EqBand4Boost = 0x43,
		/// <summary>
		/// EQ频段5增益 [0x44]
		/// </summary>
		EqBand5Boost = 0x44,
		/// <summary>
		/// EQ频段6增益 [0x45]
		/// </summary>
		EqBand6Boost = 0x45,
		/// <summary>
		/// EQ频段7增益 [0x46]
		/// </summary>
		EqBand7Boost = 0x46,
		/// <summary>
		/// EQ频段8增益 [0x47]
		/// </summary>
		EqBand8Boost = 0x47,
		/// <summary>
		/// EQ频段9增益 [0x48]
		/// </summary>
		EqBand9Boost = 0x48,
		/// <summary>
		/// EQ频段10增益 [0x49]
		/// </summary>
		EqBand10Boost = 0x49,

		/// <summary>
		/// 压缩器阈值 [0x4A]
		/// </summary>
		CompressorThreshold = 0x4A,

		/// <summary>
		/// 压缩器起效时间 [0x4B]
		/// </summary>
		CompressorAttackTime = 0x4B,

		/// <summary>
		/// 压缩器保持时间 [0x4C]
		/// </summary>
		CompressorHoldTime = 0x4C,

		/// <summary>
		/// 压缩器衰减时间 [0x4D]
		/// </summary>
		CompressorReleaseTime = 0x4D,

		/// <summary>
		/// 压缩器压缩比 [0x4E]
		/// </summary>
		CompressorRatio = 0x4E,

		/// <summary>
		/// 压缩器膝点值 [0x4F]
		/// </summary>
		CompressorKnee = 0x4F,

		/// <summary>
		/// 削波 [0x50]
		/// </summary>
		ClipFlag = 0x50,

		/// <summary>
		/// EQ总开关 [0x51]
		/// </summary>
		EqAllSwitch = 0x51,

		/// <summary>
		/// EQ平直 [0x52]
		/// </summary>
		EqFlatten = 0x52,

		/// <summary>
		/// 延时开关 [0x53]
		/// </summary>
		DelaySwitch = 0x53,

		/// <summary>
		/// 延时时间 [0x54]
		/// </summary>
		DelayTime = 0x54,
		/// <summary>
		/// 切片状态 [0x55]
		/// </summary>
		SlipFlag = 0x55
	}
	
	/// <summary>
	/// 高通滤波器类型状态定义
	/// </summary>
	public enum HpfFilterTypeStatus : byte
	{
		// 6dB/oct (1阶滤波器)
		/// <summary>
		/// 通用高通滤波器 6dB/Oct [0x09]
		/// </summary>
		GeneralHighPass6dB = 0x09,
		/// <summary>
		/// 巴特沃斯高通滤波器 6dB/Oct [0x0B]
		/// </summary>
		ButterworthHighPass6dB = 0x0B,
		/// <summary>
		/// 贝塞尔高通滤波器 6dB/Oct [0x0D]
		/// </summary>
		BesselHighPass6dB = 0x0D,
		/// <summary>
		/// 切比雪夫高通滤波器 6dB/Oct [0x0F]
		/// </summary>
		ChebyshevHighPass6dB = 0x0F,
		/// <summary>
		/// 林克-莱利高通滤波器 6dB/Oct [0x11]
		/// </summary>
		LinkwitzRileyHighPass6dB = 0x11,
       
		// 12dB/oct (2阶滤波器)
		/// <summary>
		/// 通用高通滤波器 12dB/Oct [0x13]
		/// </summary>
		GeneralHighPass12dB = 0x13,
		/// <summary>
		/// 巴特沃斯高通滤波器 12dB/Oct [0x15]
		/// </summary>
		ButterworthHighPass12dB = 0x15,
		/// <summary>
		/// 贝塞尔高通滤波器 12dB/Oct [0x19]
		/// </summary>
		BesselHighPass12dB = 0x19,
		/// <summary>
		/// 切比雪夫高通滤波器 12dB/Oct [0x1B]
		/// </summary>
		ChebyshevHighPass12dB = 0x1B,
		/// <summary>
		/// 林克-莱利高通滤波器 12dB/Oct [0x1D]
		/// </summary>
		LinkwitzRileyHighPass12dB = 0x1D,
       
		// 18dB/oct (3阶滤波器)
		/// <summary>
		/// 巴特沃斯高通滤波器 18dB/Oct [0x1F]
		/// </summary>
		ButterworthHighPass18dB = 0x1F,
		/// <summary>
		/// 贝塞尔高通滤波器 18dB/Oct [0x21]
		/// </summary>
		BesselHighPass18dB = 0x21,
		/// <summary>
		/// 切比雪夫高通滤波器 18dB/Oct [0x23]
		/// </summary>
		ChebyshevHighPass18dB = 0x23,
		/// <summary>
		/// 林克-莱利高通滤波器 18dB/Oct [0x25]
		/// </summary>
		LinkwitzRileyHighPass18dB = 0x25,
       
		// 24dB/oct (4阶滤波器)
		/// <summary>
		/// 巴特沃斯高通滤波器 24dB/Oct [0x27]
		/// </summary>
		ButterworthHighPass24dB = 0x27,
		/// <summary>
		/// 贝塞尔高通滤波器 24dB/Oct [0x29]
		/// </summary>
		BesselHighPass24dB = 0x29,
		/// <summary>
		/// 切比雪夫高通滤波器 24dB/Oct [0x2B]
		/// </summary>
		ChebyshevHighPass24dB = 0x2B,
		/// <summary>
		/// 林克-莱利高通滤波器 24dB/Oct [0x2D]
		/// </summary>
		LinkwitzRileyHighPass24dB = 0x2D,
       
		// 36dB/oct (6阶滤波器)
		/// <summary>
		/// 巴特沃斯高通滤波器 36dB/Oct [0x2F]
		/// </summary>
		ButterworthHighPass36dB = 0x2F,
		/// <summary>
		/// 贝塞尔高通滤波器 36dB/Oct [0x31]
		/// </summary>
		BesselHighPass36dB = 0x31,
		/// <summary>
		/// 切比雪夫高通滤波器 36dB/Oct [0x33]
		/// </summary>
		ChebyshevHighPass36dB = 0x33,
		/// <summary>
		/// 林克-莱利高通滤波器 36dB/Oct [0x35]
		/// </summary>
		LinkwitzRileyHighPass36dB = 0x35,
       
		// 48dB/oct (8阶滤波器)
		/// <summary>
		/// 巴特沃斯高通滤波器 48dB/Oct [0x37]
		/// </summary>
		ButterworthHighPass48dB = 0x37,
		/// <summary>
		/// 贝塞尔高通滤波器 48dB/Oct [0x39]
		/// </summary>
		BesselHighPass48dB = 0x39,
		/// <summary>
		/// 切比雪夫高通滤波器 48dB/Oct [0x3B]
		/// </summary>
		ChebyshevHighPass48dB = 0x3B,
		/// <summary>
		/// 林克-莱利高通滤波器 48dB/Oct [0x3D]
		/// </summary>
		LinkwitzRileyHighPass48dB = 0x3D
	}

	/// <summary>
	/// 低通滤波器类型状态定义
	/// </summary>
	public enum LpfFilterTypeStatus : byte
	{
		// 6dB/oct (1阶滤波器)
		/// <summary>
		/// 通用低通滤波器 6dB/Oct [0x08]
		/// </summary>
		GeneralLowPass6dB = 0x08,
		/// <summary>
		/// 巴特沃斯低通滤波器 6dB/Oct [0x0A]
		/// </summary>
		ButterworthLowPass6dB = 0x0A,
		/// <summary>
		/// 贝塞尔低通滤波器 6dB/Oct [0x0C]
		/// </summary>
		BesselLowPass6dB = 0x0C,
		/// <summary>
		/// 切比雪夫低通滤波器 6dB/Oct [0x0E]
		/// </summary>
		ChebyshevLowPass6dB = 0x0E,
		/// <summary>
		/// 林克-莱利低通滤波器 6dB/Oct [0x10]
		/// </summary>
		LinkwitzRileyLowPass6dB = 0x10,

		// 12dB/oct (2阶滤波器)
		/// <summary>
		/// 通用低通滤波器 12dB/Oct [0x12]
		/// </summary>
		GeneralLowPass12dB = 0x12,
		/// <summary>
		/// 巴特沃斯低通滤波器 12dB/Oct [0x14]
		/// </summary>
		ButterworthLowPass12dB = 0x14,
		/// <summary>
		/// 贝塞尔低通滤波器 12dB/Oct [0x18]
		/// </summary>
		BesselLowPass12dB = 0x18,
		/// <summary>
		/// 切比雪夫低通滤波器 12dB/Oct [0x1A]
		/// </summary>
		ChebyshevLowPass12dB = 0x1A,
		/// <summary>
		/// 林克-莱利低通滤波器 12dB/Oct [0x1C]
		/// </summary>
		LinkwitzRileyLowPass12dB = 0x1C,

		// 18dB/oct (3阶滤波器)
		/// <summary>
		/// 巴特沃斯低通滤波器 18dB/Oct [0x1E]
		/// </summary>
		ButterworthLowPass18dB = 0x1E,
		/// <summary>
		/// 贝塞尔低通滤波器 18dB/Oct [0x20]
		/// </summary>
		BesselLowPass18dB = 0x20,
		/// <summary>
		/// 切比雪夫低通滤波器 18dB/Oct [0x22]
		/// </summary>
		ChebyshevLowPass18dB = 0x22,
		/// <summary>
		/// 林克-莱利低通滤波器 18dB/Oct [0x24]
		/// </summary>
		LinkwitzRileyLowPass18dB = 0x24,

		// 24dB/oct (4阶滤波器)
		/// <summary>
		/// 巴特沃斯低通滤波器 24dB/Oct [0x26]
		/// </summary>
		ButterworthLowPass24dB = 0x26,
		/// <summary>
		/// 贝塞尔低通滤波器 24dB/Oct [0x28]
		/// </summary>
		BesselLowPass24dB = 0x28,
		/// <summary>
		/// 切比雪夫低通滤波器 24dB/Oct [0x2A]
		/// </summary>
		ChebyshevLowPass24dB = 0x2A,
		/// <summary>
		/// 林克-莱利低通滤波器 24dB/Oct [0x2C]
		/// </summary>
		LinkwitzRileyLowPass24dB = 0x2C,

		// 36dB/oct (6阶滤波器)
		/// <summary>
		/// 巴特沃斯低通滤波器 36dB/Oct [0x2E]
		/// </summary>
		ButterworthLowPass36dB = 0x2E,
		/// <summary>
		/// 贝塞尔低通滤波器 36dB/Oct [0x30]
		/// </summary>
		BesselLowPass36dB = 0x30,
		/// <summary>
		/// 切比雪夫低通滤波器 36dB/Oct [0x32]
		/// </summary>
		ChebyshevLowPass36dB = 0x32,
		/// <summary>
		/// 林克-莱利低通滤波器 36dB/Oct [0x34]
		/// </summary>
		LinkwitzRileyLowPass36dB = 0x34,

		// 48dB/oct (8阶滤波器)
		/// <summary>
		/// 巴特沃斯低通滤波器 48dB/Oct [0x36]
		/// </summary>
		ButterworthLowPass48dB = 0x36,
		/// <summary>
		/// 贝塞尔低通滤波器 48dB/Oct [0x38]
		/// </summary>
		BesselLowPass48dB = 0x38,
		/// <summary>
		/// 切比雪夫低通滤波器 48dB/Oct [0x3A]
		/// </summary>
		ChebyshevLowPass48dB = 0x3A,
		/// <summary>
		/// 林克-莱利低通滤波器 48dB/Oct [0x3C]
		/// </summary>
		LinkwitzRileyLowPass48dB = 0x3C
	}

	/// <summary>
	/// 低音滤波器类型状态
	/// </summary>
	public enum BassFilterTypeStatus : byte
	{
		/// <summary>
		/// 参量滤波器 [0x02]
		/// </summary>
		Parametric = 0x02,
		/// <summary>
		/// 低架滤波器带品质因数 [0x04]
		/// </summary>
		LowShelfWithQ = 0x04,
		/// <summary>
		/// 低架滤波器 12dB [0x16]
		/// </summary>
		LowShelf12dB = 0x16
	}

	/// <summary>
	/// 中音滤波器类型状态
	/// </summary>
	public enum MediumFilterTypeStatus : byte
	{
		/// <summary>
		/// 参量滤波器 [0x02]
		/// </summary>
		Parametric = 0x02
	}

	/// <summary>
	/// 高音滤波器类型状态
	/// </summary>
	public enum TrebleFilterTypeStatus : byte
	{
		/// <summary>
		/// 参量滤波器 [0x02]
		/// </summary>
		Parametric = 0x02,
		/// <summary>
		/// 高架滤波器带品质因数 [0x05]
		/// </summary>
		HighShelfWithQ = 0x05,
		/// <summary>
		/// 高架滤波器 12dB [0x17]
		/// </summary>
		HighShelf12dB = 0x17
	}

	/// <summary>
	/// EQ频段滤波器类型
	/// </summary>
	public enum EqBandFilterType : byte
	{
		/// <summary>
		/// 参量滤波器 [0x02]
		/// </summary>
		Parametric = 0x02,
		/// <summary>
		/// 低架滤波器带品质因数 [0x04]
		/// </summary>
		LowShelfWithQ = 0x04,
		/// <summary>
		/// 高架滤波器带品质因数 [0x05]
		/// </summary>
		HighShelfWithQ = 0x05,
		/// <summary>
		/// 巴特沃斯高通滤波器 6dB/Oct [0x0B]
		/// </summary>
		ButterworthHighPass6dB = 0x0B,
		/// <summary>
		/// 巴特沃斯低通滤波器 6dB/Oct [0x0A]
		/// </summary>
		ButterworthLowPass6dB = 0x0A,
		/// <summary>
		/// 陷波滤波器 [0x41]
		/// </summary>
		Notch = 0x41
	}
	#endregion

	#region 1.4 输出参数状态

	/// <summary>
	/// 设备输出参数命令码定义
	/// </summary>
	public enum OutputCmdType : byte
	{
		/// <summary>
		/// 静音状态 [0x01]
		/// </summary>
		Mute = 0x01,

		/// <summary>
		/// 低级别输出 [0x02]
		/// </summary>
		OutputLowLevel = 0x02,

		/// <summary>
		/// 中级别输出 [0x03]
		/// </summary>
		OutputMiddleLevel = 0x03,

		/// <summary>
		/// 高级别输出 [0x04]
		/// </summary>
		OutputHighLevel = 0x04,

		/// <summary>
		/// 增益 [0x05]
		/// </summary>
		Gain = 0x05,

		/// <summary>
		/// 高通滤波器类型 [0x06]
		/// </summary>
		HpfFilterType = 0x06,

		/// <summary>
		/// 高通滤波器频率 [0x07]
		/// </summary>
		HpfFrequency = 0x07,

		/// <summary>
		/// 低通滤波器类型 [0x08]
		/// </summary>
		LpfFilterType = 0x08,

		/// <summary>
		/// 低通滤波器频率 [0x09]
		/// </summary>
		LpfFrequency = 0x09,

		/// <summary>
		/// 低音滤波器类型 [0x0A]
		/// </summary>
		BassFilterType = 0x0A,

		/// <summary>
		/// 低音滤波器增益 [0x0B]
		/// </summary>
		BassBoost = 0x0B,

		/// <summary>
		/// 中音滤波器类型 [0x0C]
		/// </summary>
		MediumFilterType = 0x0C,

		/// <summary>
		/// 中音滤波器增益 [0x0D]
		/// </summary>
		MediumBoost = 0x0D,

		/// <summary>
		/// 高音滤波器类型 [0x0E]
		/// </summary>
		TrebleFilterType = 0x0E,

		/// <summary>
		/// 高音滤波器增益 [0x0F]
		/// </summary>
		TrebleBoost = 0x0F,

		/// <summary>
		/// EQ频段1状态 [0x10]
		/// </summary>
		EqBand1State = 0x10,

		/// <summary>
		/// EQ频段2状态 [0x11]
		/// </summary>
		EqBand2State = 0x11,

		/// <summary>
		/// EQ频段3状态 [0x12]
		/// </summary>
		EqBand3State = 0x12,

		/// <summary>
		/// EQ频段4状态 [0x13]
		/// </summary>
		EqBand4State = 0x13,

		/// <summary>
		/// EQ频段5状态 [0x14]
		/// </summary>
		EqBand5State = 0x14,

		/// <summary>
		/// EQ频段6状态 [0x15]
		/// </summary>
		EqBand6State = 0x15,

		/// <summary>
		/// EQ频段7状态 [0x16]
		/// </summary>
		EqBand7State = 0x16,

		/// <summary>
		/// EQ频段8状态 [0x17]
		/// </summary>
		EqBand8State = 0x17,

		/// <summary>
		/// EQ频段1滤波器类型 [0x1A]
		/// </summary>
		EqBand1FilterType = 0x1A,

		/// <summary>
		/// EQ频段2滤波器类型 [0x1B]
		/// </summary>
		EqBand2FilterType = 0x1B,

		/// <summary>
		/// EQ频段3滤波器类型 [0x1C]
		/// </summary>
		EqBand3FilterType = 0x1C,

		/// <summary>
		/// EQ频段4滤波器类型 [0x1D]
		/// </summary>
		EqBand4FilterType = 0x1D,

		/// <summary>
		/// EQ频段5滤波器类型 [0x1E]
		/// </summary>
		EqBand5FilterType = 0x1E,

		/// <summary>
		/// EQ频段6滤波器类型 [0x1F]
		/// </summary>
		EqBand6FilterType = 0x1F,

		/// <summary>
		/// EQ频段7滤波器类型 [0x20]
		/// </summary>
		EqBand7FilterType = 0x20,

		/// <summary>
		/// EQ频段8滤波器类型 [0x21]
		/// </summary>
		EqBand8FilterType = 0x21,

		/// <summary>
		/// EQ频段1中心频率 [0x24]
		/// </summary>
		EqBand1Frequency = 0x24,

		/// <summary>
		/// EQ频段2中心频率 [0x25]
		/// </summary>
		EqBand2Frequency = 0x25,

		/// <summary>
		/// EQ频段3中心频率 [0x26]
		/// </summary>
		EqBand3Frequency = 0x26,

		/// <summary>
		/// EQ频段4中心频率 [0x27]
		/// </summary>
		EqBand4Frequency = 0x27,

		/// <summary>
		/// EQ频段5中心频率 [0x28]
		/// </summary>
		EqBand5Frequency = 0x28,

		/// <summary>
		/// EQ频段6中心频率 [0x29]
		/// </summary>
		EqBand6Frequency = 0x29,

		/// <summary>
		/// EQ频段7中心频率 [0x2A]
		/// </summary>
		EqBand7Frequency = 0x2A,

		/// <summary>
		/// EQ频段8中心频率 [0x2B]
		/// </summary>
		EqBand8Frequency = 0x2B,

		/// <summary>
		/// EQ频段1Q值 [0x2E]
		/// </summary>
		EqBand1Q = 0x2E,

		/// <summary>
		/// EQ频段2Q值 [0x2F]
		/// </summary>
		EqBand2Q = 0x2F,

		/// <summary>
		/// EQ频段3Q值 [0x30]
		/// </summary>
		EqBand3Q = 0x30,

		/// <summary>
		/// EQ频段4Q值 [0x31]
		/// </summary>
		EqBand4Q = 0x31,

		/// <summary>
		/// EQ频段5Q值 [0x32]
		/// </summary>
		EqBand5Q = 0x32,

		/// <summary>
		/// EQ频段6Q值 [0x33]
		/// </summary>
		EqBand6Q = 0x33,

		/// <summary>
		/// EQ频段7Q值 [0x34]
		/// </summary>
		EqBand7Q = 0x34,

		/// <summary>
		/// EQ频段8Q值 [0x35]
		/// </summary>
		EqBand8Q = 0x35,

		/// <summary>
		/// EQ频段1滤波器斜率 [0x38]
		/// </summary>
		EqBand1Slope = 0x38,

		/// <summary>
		/// EQ频段2滤波器斜率 [0x39]
		/// </summary>
		EqBand2Slope = 0x39,

		/// <summary>
		/// EQ频段3滤波器斜率 [0x3A]
		/// </summary>
		EqBand3Slope = 0x3A,

		/// <summary>
		/// EQ频段4滤波器斜率 [0x3B]
		/// </summary>
		EqBand4Slope = 0x3B,

		/// <summary>
		/// EQ频段5滤波器斜率 [0x3C]
		/// </summary>
		EqBand5Slope = 0x3C,

		/// <summary>
		/// EQ频段6滤波器斜率 [0x3D]
		/// </summary>
		EqBand6Slope = 0x3D,

		/// <summary>
		/// EQ频段7滤波器斜率 [0x3E]
		/// </summary>
		EqBand7Slope = 0x3E,

		/// <summary>
		/// EQ频段8滤波器斜率 [0x3F]
		/// </summary>
		EqBand8Slope = 0x3F,

		/// <summary>
		/// EQ频段1增益 [0x42]
		/// </summary>
		EqBand1Boost = 0x42,

		/// <summary>
		/// EQ频段2增益 [0x43]
		/// </summary>
		EqBand2Boost = 0x43,

		/// <summary>
		/// EQ频段3增益 [0x44]
		/// </summary>
		EqBand3Boost = 0x44,

		/// <summary>
		/// EQ频段4增益 [0x45]
		/// </summary>
		EqBand4Boost = 0x45,

		/// <summary>
		/// EQ频段5增益 [0x46]
		/// </summary>
		EqBand5Boost = 0x46,

		/// <summary>
		/// EQ频段6增益 [0x47]
		/// </summary>
		EqBand6Boost = 0x47,

		/// <summary>
		/// EQ频段7增益 [0x48]
		/// </summary>
		EqBand7Boost = 0x48,

		/// <summary>
		/// EQ频段8增益 [0x49]
		/// </summary>
		EqBand8Boost = 0x49,

		/// <summary>
		/// 压缩器阈值 [0x4C]
		/// </summary>
		CompressorThreshold = 0x4C,

		/// <summary>
		/// 压缩器起效时间 [0x4D]
		/// </summary>
		CompressorAttackTime = 0x4D,

		/// <summary>
		/// 压缩器保持时间 [0x4E]
		/// </summary>
		CompressorHoldTime = 0x4E,

		/// <summary>
		/// 压缩器衰减时间 [0x4F]
		/// </summary>
		CompressorReleaseTime = 0x4F,

		/// <summary>
		/// 压缩器压缩比 [0x50]
		/// </summary>
		CompressorRatio = 0x50,

		/// <summary>
		/// 压缩器膝点值 [0x51]
		/// </summary>
		CompressorKnee = 0x51,

		/// <summary>
		/// 限幅状态 [0x52]
		/// </summary>
		LimitFlag = 0x52,

		/// <summary>
		/// EQ总开关 [0x53]
		/// </summary>
		EqAllSwitch = 0x53,

		/// <summary>
		/// EQ平直 [0x54]
		/// </summary>
		EqFlatten = 0x54,

		/// <summary>
		/// 延时开关 [0x55]
		/// </summary>
		DelaySwitch = 0x55,

		/// <summary>
		/// 延时时间 [0x56]
		/// </summary>
		DelayTime = 0x56,

		/// <summary>
		/// 极性 [0x57]
		/// </summary>
		Polarity = 0x57,

		/// <summary>
		/// 模式开关 [0x58]
		/// </summary>
		ModeSwitch = 0x58,

		/// <summary>
		/// 模式 [0x59]
		/// </summary>
		Mode = 0x59,

		/// <summary>
		/// 声学回声抑制开关 [0x5A]
		/// </summary>
		AacSwitch = 0x5A,

		/// <summary>
		/// 声学回声抑制类型 [0x5B]
		/// </summary>
		AacType = 0x5B,

		/// <summary>
		/// 测试信号发生器 [0x5C]
		/// </summary>
		TestGenerator = 0x5C,

		/// <summary>
		/// 测试信号等级 [0x5D]
		/// </summary>
		TestLevelIndex = 0x5D
	}

	/// <summary>
	/// EQ斜率状态
	/// </summary>
	public enum EQBindSlope : byte
	{
		/// <summary>
		/// 斜率值 = 1
		/// </summary>
		Slope6dB = 0x01,
		/// <summary>
		/// 斜率值 = 2
		/// </summary>
		Slope12dB = 0x02,
		/// <summary>
		/// 斜率值 = 3
		/// </summary>
		Slope24dB = 0x03,
		/// <summary>
		/// 斜率值 = 4
		/// </summary>
		Slope36dB = 0x04
	}

	#endregion
	#region 1.5 系统参数状态

	/// <summary>
	/// 设备系统参数命令码定义
	/// </summary>
	public enum SystemCmdType : byte
	{
		/// <summary>
		/// 软件复位 [0x51]
		/// </summary>
		SoftwareReset = 0x51,

		/// <summary>
		/// 设备交流电压 [0x52]
		/// </summary>
		DeviceAcVoltage = 0x52,

		/// <summary>
		/// 功放板温度 [0x53]
		/// </summary>
		AmplifierTemperature = 0x53,

		/// <summary>
		/// 探测安装角度 [0x54]
		/// </summary>
		PanelPlacementAngle = 0x54,

		/// <summary>
		/// 风扇转速 [0x55]
		/// </summary>
		FanSpeed = 0x55,

		/// <summary>
		/// 寻找设备 [0x56]
		/// </summary>
		FindDevice = 0x56
	}

	/// <summary>
	/// 系统复位状态值
	/// </summary>
	public enum SystemResetStatus : byte
	{
		/// <summary>
		/// 系统复位状态 [0xAA]
		/// </summary>
		ResetOn = 0xAA
	}

	/// <summary>
	/// 寻找设备状态值
	/// </summary>
	public enum SystemFindDeviceStatus : ushort
	{
		/// <summary>
		/// 寻找设备状态 - 开 0x0000
		/// </summary>
		FindOn = 0x0000
	}
	#endregion

	#region 1.6 远程控制控制码
	/// <summary>
	/// PC与设备间TCP TCP/IP通讯功能码定义
	/// </summary>
	public enum TcpControlCmdType : byte
	{
		/// <summary>
		/// Keepalive功能码 [0x21]
		/// PC向设备每200ms发送，设备收到后回复设备心跳指令。4秒内未收到心跳，设备UDP数据发送功能关闭
		/// </summary>
		KeepAlive = 0x21,

		/// <summary>
		/// LevelUpload功能码 [0x22]
		/// </summary>
		LevelUpload = 0x22,

		/// <summary>
		/// SetDHCP功能码 [0x23]
		/// </summary>
		SetDhcp = 0x23,

		/// <summary>
		/// SetStaticIP功能码 [0x24]
		/// </summary>
		SetStaticIp = 0x24,

		/// <summary>
		/// ModifyID功能码 [0x25]
		/// </summary>
		ModifyId = 0x25
	}
	/// <summary>
	/// Keepalive状态值定义 设备心跳指令
	/// </summary>
	public enum KeepaliveStatus : byte
	{
		/// <summary>
		/// 状态值 - 心跳响应 0xBB
		/// </summary>
		KeepAlive = 0xBB
	}
	/// <summary>
	/// LevelUpload状态值定义
	/// </summary>
	public enum LevelUploadStatus : byte
	{
		/// <summary>
		/// 状态值 - 关闭上传 [0x00]
		/// </summary>
		UploadDisable = 0x00,

		/// <summary>
		/// 状态值 - 开启上传 [0x01]
		/// </summary>
		UploadEnable = 0x01
	}
	#endregion

	#region 1.7 UDP上传命令
	/// <summary>
	/// 设备上传命令码定义
	/// </summary>
	public enum UdpUploadCmdType : byte
	{
		/// <summary>
		/// 设备上传数据 [0x30]
		/// </summary>
		UploadData = 0x30
	}



	/// <summary>
	/// AAC开关状态定义
	/// </summary>
	public enum AACSwitchStatus : byte
	{
		/// <summary>
		/// 关闭状态 (0x00)
		/// </summary>
		Off = 0x00,
		/// <summary>
		/// 开启状态 (0xFF)
		/// </summary>
		On = 0xFF
	}
	#endregion
	#region 1.8 固件升级命令
	/// <summary>
	/// 固件升级命令码定义
	/// </summary>
	public enum FirmwareUpgradeCmdType : byte
	{
		/// <summary>
		/// 固件文件开始 [0x30]
		/// </summary>
		FirmwareFileSendStart = 0x30,

		/// <summary>
		/// PC等待设备准备好 [0x31]
		/// </summary>
		FirmwareReplyReady = 0x31,

		/// <summary>
		/// PC等待设备再次应答准备好 [0x32]
		/// </summary>
		FirmwareFileStartAgain = 0x32,

		/// <summary>
		/// 固件文件发送 [0x33]
		/// </summary>
		FirmwareDataTransfer = 0x33,

		/// <summary>
		/// 设备回复确认 [0x34]
		/// </summary>
		AcknowledgeReply = 0x34,

		/// <summary>
		/// PC等待设备升级进度 [0x35]
		/// </summary>
		FirmwareProgressCancel = 0x35
	}

	/// <summary>
	/// 固件文件发送开始：[0xFF]
	/// </summary>
	public enum FirmwareFileSendStartStatus : byte
	{
		/// <summary>
		/// 开始启动
		/// </summary>
		Start = 0xFF,
	}
	/// <summary>
	/// 固件文件再次发送开始：[0xFF]
	/// </summary>
	public enum FirmwareFileStartAgainStatus : byte
	{
		/// <summary>
		///  开始帧再次确认
		/// </summary>
		StartAgain = 0xFF,
	}
	/// <summary>
	/// 设备Ready：[0xFF]
	/// </summary>
	public enum FirmwareReplyReadyStatus : byte
	{
		/// <summary>
		/// 固件文件准备好
		/// </summary>
		Ready = 0xFF,
	}
	/// <summary>
	/// 固件文件发送结束：[0x04]
	/// </summary>
	public enum FirmwareFileSendEndStatus : byte
	{
		/// <summary>
		/// 0x04 is sent as the status byte after the last firmware data packet.
		/// </summary>
		EOT = 0x04,
	}
	/// <summary>
	/// 进度页面取消升级按钮：[0x18]
	/// </summary>
	public enum FirmwareProgressCancelStatus : byte
	{
		/// <summary>
		/// 0x18 is the status byte sent to cancel an upgrade from the progress page.
		/// </summary>
		Cancel = 0x18,
	}

	#endregion
}
