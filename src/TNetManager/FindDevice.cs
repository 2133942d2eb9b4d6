/*
 * Data shapes for devices found over the serial link or by network broadcast, and for a device's
 * ID or IP change. Also converts static IP settings to their 12-byte command payload.
 */
using System.Net;
using MELVILIX.BLService;

namespace TNetManager
{
    /// <summary>
    /// 串口查找到的设备
    /// </summary>
    public class FindDevice
    {
        /// <summary>
        /// A serial device ID fits in one byte, while a network ID (TCPFindDevice) is a ushort.
        /// </summary>
        public byte DeviceId { get; set; }
        public DeviceType DeviceType { get; set; }
        public string DeviceName { get; set; }
        public bool bFindLocalDevice { get; set; }
    }

    /// <summary>
    /// 网络（UDP广播）查找到的设备
    /// </summary>
    public class TCPFindDevice
    {
        public ushort DeviceId { get; set; }
        public DeviceType DeviceType { get; set; }
        public string szIpAddress { get; set; }
        public string szDeviceType { get; set; }
        public string szFirmwareVersion { get; set; }
        public bool bFindLocalDevice { get; set; }
    }

    /// <summary>
    /// 设备系统设置：ID修改、DHCP或静态IP
    /// </summary>
    public class SetDeviceSystem
    {
        /// <summary>
        /// For an ID change MainWindow fills only the old and new IDs, leaving the three address
        /// strings null.
        /// </summary>
        public int nOldDeviceID { get; set; }
        public int nNewDeviceID { get; set; }
        public string szIP { get; set; }
        public string szNetMask { get; set; }
        public string szGateWay { get; set; }
    }

    public static class NetworkValidator
    {
        /// <summary>
        /// The SetStaticIp payload: IP, mask and gateway, four bytes each. Throws FormatException
        /// when one of them is not an IPv4 address.
        /// </summary>
        public static byte[] ConvertNetworkSettingsToBytes(string ip, string mask, string gateway)
        {
            // The result is always 12 bytes: the four IPv4 bytes of the IP, then the mask, then
            // the gateway, each in dotted order.
            return new[] { ip, mask, gateway }.SelectMany(text =>
            {
                if (!IPAddress.TryParse(text, out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    throw new FormatException($"不是有效的IPv4地址: {text}");
                return address.GetAddressBytes();
            }).ToArray();
        }
    }
}
