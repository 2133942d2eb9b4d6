/*
 * Turns setting values into the data-field bytes that become a control frame's payload. Most
 * builders encode a 32-bit int and reverse its bytes on little-endian hosts, so the bytes always
 * go out big-endian. On/off style commands use the two values 0x0000FFFF and 0xFFFF0000. An EQ
 * band is packed into a 9-byte record by the frequency, Q and gain encoders. CreateEqTransData
 * first maps app-side type and slope codes to protocol codes and then packs the record. Range
 * checks throw ArgumentOutOfRangeException before any bytes are produced.
 */
using System;

namespace MELVILIX.BLService
{
    /// <summary>
    /// Every member shown is static and no state is kept, so callers use the class without creating
    /// an instance.
    /// </summary>
    public class DeviceCmdTypeData
    {
        /// <summary>
        /// Returns 4 bytes: muted gives FF FF 00 00 and unmuted gives 00 00 FF FF, once the
        /// reversal below has been applied.
        /// </summary>
        public static byte[] CreateMuteData(bool isMute)
        {
            // 静音模式的状态值：-65536 (0xFFFF0000) 表示静音，65535 (0x0000FFFF) 表示音量正常
            byte[] data = BitConverter.GetBytes(isMute ? -65536 : 65535);
            // BitConverter returns bytes in host order, so reversing them on little-endian
            // machines yields big-endian bytes on every host.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        public static byte[] CreateFullRangeModeData(int mode)
        {
            // Only modes 1 through 9 are accepted; mode 3, for example, becomes 00 00 00 03.
            if (mode < 1 || mode > 9)
            {
                throw new ArgumentOutOfRangeException(nameof(mode), "全频模式值必须在1-9之间");
            }

            byte[] data = BitConverter.GetBytes(mode);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        public static byte[] CreateBassModeData(BassMode bassMode)
        {
            // Sends the enum's underlying int (Normal 0, CardioidFront 1, CardioidRear 2), so
            // CardioidRear becomes 00 00 00 02; there is no range check on the value.
            byte[] data = BitConverter.GetBytes((int)bassMode);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        public static byte[] CreateAacData(int value)
        {
            // Accepts 1 through 15 inclusive; 15 becomes 00 00 00 0F.
            if (value < 1 || value > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "AAC值必须在1-15之间");
            }

            byte[] data = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        /// <summary>
        /// Uses the same two patterns as mute: 180 degrees gives FF FF 00 00 and 0 degrees gives 00
        /// 00 FF FF.
        /// </summary>
        public static byte[] CreatePolarityData(bool is180Degrees)
        {
            // 正负极数据与蓝牙静音协议相似
            // 180度相位：-65536 (0xFFFF0000) 
            // 0度相位：65535 (0x0000FFFF)
            byte[] data = BitConverter.GetBytes(is180Degrees ? -65536 : 65535);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        public static byte[] CreateFindData()
        {
            // Find命令数据域为4字节null（全0）
            return BitConverter.GetBytes(0); // 默认0，BitConverter.GetBytes(0)已经是正确格式
        }

        /// <summary>
        /// The mapping runs opposite to mute: on gives 00 00 FF FF and off gives FF FF 00 00.
        /// </summary>
        public static byte[] CreateAACSwitchData(bool isOn)
        {
            // AAC开关状态值：65535 (0x0000FFFF) 表示开，-65536 (0xFFFF0000) 表示关
            byte[] data = BitConverter.GetBytes(isOn ? 65535 : -65536);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        /// <summary>
        /// Uses the same on/off bytes as the AAC switch.
        /// </summary>
        public static byte[] CreateModeSwitchData(bool isOn)
        {
            // 模式开关状态值：65535 (0x0000FFFF) 表示开，-65536 (0xFFFF0000) 表示关
            byte[] data = BitConverter.GetBytes(isOn ? 65535 : -65536);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        /// <summary>
        /// Any int passes through unchecked; 256, for example, becomes 00 00 01 00.
        /// </summary>
        public static byte[] CreateTestVolumeData(int value)
        {
            byte[] data = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        /// <summary>
        /// 创建HPF频率值数据
        /// </summary>
        /// <param name="frequency">频率值</param>
        /// <returns>数据</returns>
        public static byte[] CreateHpfData(int frequency)
        {
            // Any frequency, including negatives, goes through unchanged with no range check.
            byte[] data = BitConverter.GetBytes(frequency);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        public static byte[] CreateLpfData(int frequency)
        {
            // Accepts 40 through 120 inclusive; 80 becomes 00 00 00 50.
            if (frequency < 40 || frequency > 120)
            {
                throw new ArgumentOutOfRangeException(nameof(frequency), "LPF频率值必须在40-120Hz之间");
            }

            byte[] data = BitConverter.GetBytes(frequency);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        /// <summary>
        /// Uses the same on/off encoding as the AAC and mode switches.
        /// </summary>
        public static byte[] CreateEqSwitchData(bool isOn)
        {
            // EQ开关状态值：65535 (0x0000FFFF) 表示开，-65536 (0xFFFF0000) 表示关
            byte[] data = BitConverter.GetBytes(isOn ? 65535 : -65536);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        public static byte[] CreateFlattenData()
        {
            // Flatten命令数据域为4字节null（全0）
            return BitConverter.GetBytes(0); // 默认0，BitConverter.GetBytes(0)已经是正确格式
        }

        /// <summary>
        /// The values are implicitly 0, 1 and 2, and CreateBassModeData sends them as those ints.
        /// </summary>
        public enum BassMode
        {
            Normal, // 正常
            CardioidFront, // 前心形
            CardioidRear, // 后心形

        }

        /// <summary>
        /// Protocol filter codes run from 1 to 6. ConvertToProtocolEqType maps app codes 0 to 5
        /// onto them in a different order, so the two numberings must not be mixed.
        /// </summary>
        public enum EqType
        {
            PEQ = 1,     // 峰值EQ
            NOTCH = 2,   // 陷波滤波器
            L_SHELF = 3, // 低频架
            H_SHELF = 4, // 高频架
            HP = 5,      // 高通（1211规格中为HP）
            LP = 6       // 低通（1211规格中为LP）
        }

        /// <summary>
        /// Protocol slope codes run from 1 to 4; app slope codes 0 to 3 map onto them one step up.
        /// </summary>
        public enum EqSlope
        {
            Slope6dB = 1,   // 6dB/8度
            Slope12dB = 2,  // 12dB/8度
            Slope24dB = 3,  // 24dB/8度
            Slope36dB = 4   // 36dB/8度
        }

        
        // 将App传来的EqType转换为DY协议要求的EqType
        public static EqType ConvertToProtocolEqType(int appFilterType)
        {
            // An unknown app code throws here instead of falling back to a default; the reverse
            // conversion falls back to PEQ instead. For example, app 3 (low pass) becomes LP,
            // which is 6.
            switch (appFilterType)
            {
                case 0: return EqType.PEQ;      // PEQ -> 协议PEQ (1)
                case 1: return EqType.L_SHELF;  // Low Shelf -> 协议L_SHELF (3)
                case 2: return EqType.H_SHELF;  // High Shelf -> 协议H_SHELF (4)
                case 3: return EqType.LP;       // Low Pass -> 协议LP (6)
                case 4: return EqType.HP;       // High Pass -> 协议HP (5)
                case 5: return EqType.NOTCH;    // Notch -> 协议NOTCH (2)
                default: throw new System.Runtime.CompilerServices.SwitchExpressionException(appFilterType);
            }
        }

        // 将DY协议EqType转换为App端使用的整数值
        public static int ConvertFromProtocolEqType(byte protocolFilterType)
        {
            // This undoes ConvertToProtocolEqType for codes 1 to 6; any other byte, including 0,
            // is read as app PEQ (0).
            switch (protocolFilterType)
            {
                case 1: return 0;  // PEQ
                case 3: return 1;  // Low Shelf (L_SHELF = 3)
                case 4: return 2;  // High Shelf (H_SHELF = 4)
                case 6: return 3;  // Low Pass (LP = 6)
                case 5: return 4;  // High Pass (HP = 5)
                case 2: return 5;  // Notch (NOTCH = 2)
                default: return 0; // 默认PEQ
            }
        }

        // 将App传来的EqSlope值转换为DY协议要求的EqSlope
        public static EqSlope ConvertToProtocolEqSlope(int appSlopeType)
        {
            // An out-of-range app slope code becomes 12 dB instead of throwing; 7, for example,
            // gives Slope12dB (2).
            switch (appSlopeType)
            {
                case 0: return EqSlope.Slope6dB;   // 6dB -> 协议Slope6dB
                case 1: return EqSlope.Slope12dB;  // 12dB -> 协议Slope12dB
                case 2: return EqSlope.Slope24dB;  // 24dB -> 协议Slope24dB
                case 3: return EqSlope.Slope36dB;  // 36dB -> 协议Slope36dB
                default: return EqSlope.Slope12dB; // 默认12dB
            }
        }

        // 将DY协议EqSlope转换为App端使用的整数值
        public static int ConvertFromProtocolEqSlope(byte protocolSlopeType)
        {
            // Maps protocol codes 1 to 4 back to app codes 0 to 3; any other byte is read as 12 dB
            // (app 1).
            switch (protocolSlopeType)
            {
                case 1: return 0;  // 6dB
                case 2: return 1;  // 12dB
                case 3: return 2;  // 24dB
                case 4: return 3;  // 36dB
                default: return 1; // 默认12dB
            }
        }
        /// <summary>
        /// Expects protocol codes for type and slope, not app codes; CreateEqTransData converts
        /// them first. Frequency, Q and gain are checked here and again by their own encoders.
        /// </summary>
        public static byte[] CreateEqData(bool active, int type, int frequency, double q, int slope, double gain)
        {
            // Accepts 0 through 6, and ConvertToProtocolEqType only ever yields 1 through 6.
            if (type < 0 || type > 6)
            {
                throw new ArgumentOutOfRangeException(nameof(type), "EQ类型必须在0-6之间");
            }

            if (frequency < 20 || frequency > 20000)
            {
                throw new ArgumentOutOfRangeException(nameof(frequency), "频率值必须在20-20000Hz之间");
            }

            if (q < 0.01 || q > 16.0)
            {
                throw new ArgumentOutOfRangeException(nameof(q), "Q值必须在0.01-16之间");
            }

            // Checked against protocol slope codes 1 to 4, so app slope values (0 to 3) have to be
            // converted before they reach this method.
            if (slope < 1 || slope > 4)
            {
                throw new ArgumentOutOfRangeException(nameof(slope), "斜率值必须在1-4之间");
            }

            if (gain < -15.0 || gain > 15.0)
            {
                throw new ArgumentOutOfRangeException(nameof(gain), "增益值必须在-15.0dB到+15.0dB之间");
            }

            // 构造完整的9字节EQ数据
            byte[] result = new byte[9];
            result[0] = active ? (byte)0xFF : (byte)0x00;  // Active: 1字节 (0xFF为激活，0x00为非激活)
            result[1] = (byte)type;    // Type: 1字节 (1-6)
            
            // Frequency: 2字节 (20-20000)
            byte[] freqData = CreateEqFrequencyData(frequency);
            result[2] = freqData[0];  // Frequency high byte
            result[3] = freqData[1];  // Frequency low byte
            
            // Q值: 2字节 (0.01-16)
            byte[] qData = CreateEqQValueData(q);
            result[4] = qData[0];     // Q high byte
            result[5] = qData[1];     // Q low byte
            
            // 斜率: 1字节 (1-4)
            result[6] = (byte)slope;
            
            // 增益: 2字节 (-15.0dB~15.0dB，精度0.1dB)
            byte[] gainData = CreateEqGainData(gain);
            result[7] = gainData[0];  // Gain high byte
            result[8] = gainData[1];  // Gain low byte
            
            // Example: active, PEQ (1), 1000 Hz, Q 0.71, slope 2 and gain +3.0 give FF 01 03 E8 00
            // 47 02 00 B4.
            return result;
        }


        /// <summary>
        /// The 20 to 20000 range fits in an unsigned 16-bit value, so the ushort cast keeps the
        /// number intact and the result is two big-endian bytes; 20000 becomes 4E 20.
        /// </summary>
        public static byte[] CreateEqFrequencyData(int frequency)
        {
            // 检查频率范围
            if (frequency < 20 || frequency > 20000)
            {
                throw new ArgumentOutOfRangeException(nameof(frequency), "频率值必须在20-20000Hz之间");
            }

            // 转换为2字节数组
            byte[] data = BitConverter.GetBytes((ushort)frequency);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }


        /// <summary>
        /// Q is sent in hundredths: 0.01 becomes 1 (00 01) and 16.0 becomes 1600 (06 40). Rounding
        /// away from zero turns 0.125 into 13 and gives 0.71 as 71 despite floating-point error.
        /// </summary>
        public static byte[] CreateEqQValueData(double q)
        {

            // 检查Q值范围
            if (q < 0.01 || q > 16.0)
            {
                throw new ArgumentOutOfRangeException(nameof(q), "Q值必须在0.01-16之间");
            }

            // Q值以0.01为单位，范围0.01-16，需要放大100倍转换为整数
            int qInt = (int)Math.Round(q * 100, MidpointRounding.AwayFromZero);
            byte[] data = BitConverter.GetBytes((ushort)qInt);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }


        /// <summary>
        /// Gain is offset by 15 dB and sent in tenths, which gives 0 to 300: -15.0 becomes 00 00,
        /// 0.0 becomes 150 (00 96) and +15.0 becomes 300 (01 2C). The two bytes are built by
        /// shifting, so the result is big-endian without any host-order reversal.
        /// </summary>
        public static byte[] CreateEqGainData(double gain)
        {
            // 检查增益范围 (-15.0dB ~ 15.0dB)
            if (gain < -15.0 || gain > 15.0)
            {
                throw new ArgumentOutOfRangeException(nameof(gain), "增益值必须在-15.0dB到+15.0dB之间");
            }

            // 增益以0.1为单位，范围(-15.0~15.0)，按照RTCode规格需要加15并乘以10
            int gainInt = (int)Math.Round((gain + 15.0) * 10.0, MidpointRounding.AwayFromZero);

            // 2字节，大端序
            return new byte[] 
            {
                (byte)((gainInt >> 8) & 0xFF),
                (byte)(gainInt & 0xFF)
            };
        }

        /// <summary>
        /// Entry point for app-side values. An unknown type throws during conversion, while an
        /// unknown slope becomes 12 dB. For example, app type 3 with slope 2 becomes LP (6) with
        /// Slope24dB (3).
        /// </summary>
        public static byte[] CreateEqTransData(bool active, int type, int frequency, double q, int slope, double gain)
        {
            //在发送给Dy之前，需将App发送过来的EqType 和 slope 值转换为DY协议要求的值
            type = (int)ConvertToProtocolEqType(type);
            slope = (int)ConvertToProtocolEqSlope(slope);

            // Frequency, Q and gain stay in app units; only type and slope have been converted.
            return CreateEqData(active, type, frequency, q, slope, gain);
        }
    }
}
