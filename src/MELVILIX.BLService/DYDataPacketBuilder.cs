/*
 * Builds one outgoing 40-byte control frame. Bytes 0 to 5 hold the two header bytes, the device
 * id, the packet type, the device type and the command byte. Bytes 6 to 37 hold up to 32 payload
 * bytes, byte 38 a CRC8 and byte 39 the end mark. Data bytes the payload does not fill stay zero,
 * as does the whole data field when the payload is null or empty.
 */
using System;

namespace MELVILIX.BLService
{
    public static class DYDataPacketBuilder
    {
        // 创建设备控制数据包方法
        public static byte[] CreateDeviceControlPacket(byte deviceId, PacketType packetType, DeviceType devicetype, DeviceCmdType cmdType, byte[] payload = null)
        {
            byte[] packet = new byte[DYDataPacket.PACKAGE_LENGTH]; // 固定40字节长度
                
            // 数据包头
            packet[0] = DYDataPacket.HEADER[0];
            packet[1] = DYDataPacket.HEADER[1];
                
            // 设备ID
            packet[2] = deviceId;
                
            // 包类型
            packet[3] = (byte)packetType;
            
            // 设备类型
            packet[4] = (byte)devicetype;   
                
            // 控制类型
            packet[5] = (byte)cmdType;
                
            // 数据域 (从位置6开始，最大32字节)
            if (payload != null && payload.Length > 0)
            {
                // Longer payloads are cut to 32 bytes so the copy cannot run into the checksum
                // byte; a 40-byte payload, for example, copies only its first 32 bytes.
                int copyLength = Math.Min(payload.Length, DYDataPacket.DATA_LENGTH);
                // The copy has to happen before the CRC step, because the checksum is computed
                // over these data bytes.
                Array.Copy(payload, 0, packet, DYDataPacket.HEADER_LENGTH, copyLength);
            }
              
            // 校验范围：从位置2开始至数据域末尾，共36字节
            int actualLength = DYDataPacket.HEADER_LENGTH + DYDataPacket.DATA_LENGTH - 2;
                
            // 计算并设置校验位 (位置38)
            byte crc = CalculateInfo.CalculateCheckCRC8(packet, 2, actualLength);
            packet[DYDataPacket.CHECKSUM_POSITION] = crc;
                
            // packet.Length - 1 is index 39, one past the checksum and outside the checksummed
            // bytes 2 to 37, so this write does not affect the CRC.
            packet[packet.Length - 1] = DYDataPacket.END_MARK; // 设置为结束标志
                
            return packet;
        }
    }
}
