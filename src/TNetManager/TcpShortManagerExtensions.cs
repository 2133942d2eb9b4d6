/*
 * Convenience overloads that all end in TCPShortManager's own SendDeviceCommand, which takes a
 * ushort ID. A DeviceModel is turned into its ID and szIpAddress, and a TCPDeviceCmdType becomes
 * its byte code. A nullable ID is checked for null, and if it has a value it is cast to ushort
 * before the call. The data-less overload looks the destination address up in
 * CCommonInfo.lstDevices by ID; an unknown ID passes a null address on.
 */
using MELVILIX.DIComm;
using MELVILIX.VMModel;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;
using TCPDeviceCmdType = MELVILIX.BLService.TCPWACommunication.TCPDeviceCmdType;

namespace TNetManager
{
    /// <summary>
    /// 短连接命令的便捷重载：按设备模型或可空ID发送
    /// </summary>
    public static class TcpShortManagerExtensions
    {
        /// <summary>
        /// Passes the model's ID and address on to the nullable-ID overload, so a device whose ID
        /// is null sends nothing.
        /// </summary>
        public static Task SendDeviceCommand(this TCPShortManager manager, DeviceModel device, PacketType packetType, byte cmdType, byte[] cmdData)
            => manager.SendDeviceCommand(device.nDeviceID, packetType, cmdType, cmdData, device.szIpAddress);

        /// <summary>
        /// Only casts the enum to its byte code and re-enters the DeviceModel overload above.
        /// </summary>
        public static Task SendDeviceCommand(this TCPShortManager manager, DeviceModel device, PacketType packetType, TCPDeviceCmdType cmdType, byte[] cmdData)
            => manager.SendDeviceCommand(device, packetType, (byte)cmdType, cmdData);

        /// <summary>
        /// A device without an ID has nothing to address, so nothing is sent.
        /// </summary>
        public static Task SendDeviceCommand(this TCPShortManager manager, int? deviceId, PacketType packetType, byte cmdType, byte[] cmdData, string ipDestination)
            => deviceId == null ? Task.CompletedTask : manager.SendDeviceCommand((ushort)deviceId.Value, packetType, cmdType, cmdData, ipDestination);

        /// <summary>
        /// Casts the enum to its byte code and re-enters the nullable-ID byte overload, which skips
        /// the send when the ID is null.
        /// </summary>
        public static Task SendDeviceCommand(this TCPShortManager manager, int? deviceId, PacketType packetType, TCPDeviceCmdType cmdType, byte[] cmdData, string ipDestination)
            => manager.SendDeviceCommand(deviceId, packetType, (byte)cmdType, cmdData, ipDestination);

        /// <summary>
        /// A command without data, sent to the address of the known device with this ID.
        /// </summary>
        public static Task SendDeviceCommand(this TCPShortManager manager, int? deviceId, PacketType packetType, TCPDeviceCmdType cmdType)
            => manager.SendDeviceCommand(deviceId, packetType, cmdType, null,
                CCommonInfo.lstDevices.FirstOrDefault(d => d.nDeviceID == deviceId)?.szIpAddress);
    }
}
