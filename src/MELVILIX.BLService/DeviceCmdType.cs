namespace MELVILIX.BLService
{
    /// <summary>
    /// Each value is written to packet byte 5 as is, so the numbers must match the device protocol;
    /// only the names can be changed freely.
    /// </summary>
    public enum DeviceCmdType : byte
    {
        DeviceFirmwareName = 0x00,
        INFO = 0x01,
        GAIN = 0x02,
        HPF = 0x03,
        LPF = 0x04,
        MUTE = 0x05,
        MODE = 0x06,
        AAC = 0x07,
        POLARITY = 0x08,
        DELAY = 0x09,
        FIND = 0x0A,
        EQ = 0x0B,            // 激活预设EQ
        FLATTEN = 0x0C,       // 设置所有EQ拉平（重置参数）
        EQ1 = 0x0D,           // EQ 参数单独设置
        EQ2 = 0x0E,           // EQ 参数单独设置
        EQ3 = 0x0F,           // EQ 参数单独设置
        EQ4 = 0x10,           // EQ 参数单独设置
        EQ5 = 0x11,           // EQ 参数单独设置
        EQ6 = 0x12,           // EQ 参数单独设置
        EQ7 = 0x13,           // EQ 参数单独设置
        EQ8 = 0x14,           // EQ 参数单独设置
        MODESWITCH = 0x15,    // 模式开关
        AACSWITCH = 0x16,     // AAC开关
        TEST = 0x17,          // 测试命令，类型17
        TESTVOL = 0x18,          // 音量测试命令，类型18
        STATE = 0x50,
        /// <summary>
        /// These combined codes sit at 0x51-0x54 rather than following EQ8, so the code for a pair
        /// cannot be worked out from the EQ1-EQ8 codes.
        /// </summary>
        EQ1EQ2 = 0x51,        // EQ1和EQ2组合
        EQ3EQ4 = 0x52,        // EQ3和EQ4组合
        EQ5EQ6 = 0x53,        // EQ5和EQ6组合
        EQ7EQ8 = 0x54,        // EQ7和EQ8组合
        FIRMWAREUPGRADESTART = 0x60,    // 启动固件升级，类型60
        FIRMWAREUPGRADEDATA = 0x61,     // 固件升级数据包，类型61
        FIRMWAREUPGRADEREQUEST = 0x62,  // 请求固件升级状态，类型62
        ANGLECALIBRATION = 0x70,        // 校准命令，发送后，耳机进入校准模式'
        SetEQ = 0x19,                   // 整组EQ滤波数据: first band index, then up to three 9-byte band records
        SET_BASEPARAMETERS_CMD = 0x1A,  // 基本参数下发
        SET_EQINPUT_CMD = 0x1B,         // EQ输入参数下发
        SET_DEVICE_NAME_CMD = 0x1C,     // 设备名称下发
        NoCmd = 0x1D,                   // 空指令（在线探测）
    }
    
    public enum DeviceType : byte
    {
        UNKNOWN = 0xFF, // 未知设备类型
        L208A = 0x00, // 208A
        L110A = 0x01, // 110A
        L112A = 0x02, // 112A
        L210A = 0x03, // 210A
        L118SA = 0x04, // 118SA
        L218SA = 0x05, // 218SA
        All = 0xFE, // 全部设备（探测）
    }

    public enum PacketType : byte
    {
        CALL = 0x00, // 拨打
        EMIT = 0xAA, // 响应码
    }
    
}
