namespace MELVILIX.BLService;

public partial class TCPWACommunication
{
	/*- 数据包类型：用以数据区分设备类型和功能 -*/
	/// <summary>
	/// 数据包类型定义
	/// </summary>
	public enum PacketType : byte
	{
		/// <summary>
		/// 权限验证
		/// </summary>
		CONN = 0x80,
		/// <summary>
		/// 同步
		/// </summary>
		SYNCH = 0x81,
		/// <summary>
		/// 远程控制
		/// </summary>
		TCPCONTROL = 0x82,
		/// <summary>
		/// 系统配置
		/// </summary>
		SYSTEM = 0x83,
		/// <summary>
		/// 设备上传
		/// </summary>
		UDPUPLOAD = 0x84,
		/// <summary>
		/// 固件升级
		/// </summary>
		FIRMWAREUPGRADE = 0x90,
		/// <summary>
		/// 输入通道1
		/// </summary>
		INPUT1 = 0xA1,
		/// <summary>
		/// 输入通道2
		/// </summary>
		INPUT2 = 0xA2,
		/// <summary>
		/// 输入通道3
		/// </summary>
		INPUT3 = 0xA3,
		/// <summary>
		/// 输入通道4
		/// </summary>
		INPUT4 = 0xA4,
		/// <summary>
		/// 输出通道1
		/// </summary>
		OUTPUT1 = 0xB1,
		/// <summary>
		/// 输出通道2
		/// </summary>
		OUTPUT2 = 0xB2,
		/// <summary>
		/// 输出通道3
		/// </summary>
		OUTPUT3 = 0xB3,
		/// <summary>
		/// 输出通道4
		/// </summary>
		OUTPUT4 = 0xB4,
		/// <summary>
		/// 子参数设置 (SubHPF/SubLPF)
		/// </summary>
		SETPARMD = 0x85,
		/// <summary>
		/// 子参数命令 (SubSaveSOM2)
		/// </summary>
		CMDPARMD = 0x86
	}

	/// <summary>
	/// 子参数与数据块命令码 (SETPARMD/CMDPARMD/OUTPUT1)
	/// </summary>
	public enum TCPDeviceCmdType : byte
	{
		SubHPF = 0x01,
		SubLPF = 0x02,
		SubSaveSOM2 = 0x03,
		/// <summary>
		/// 滤波数据块起始偏移 (OUTPUT1)
		/// </summary>
		DataMasterOffset = 0xC1
	}
}
