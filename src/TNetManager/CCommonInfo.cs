/*
 * Holds the program's shared state in public static fields: devices and groups, discovery results,
 * local interfaces and serial ports, brand and link mode, and the communication objects. The link
 * objects are readonly and created once with the type. AppSettings.Apply overwrites the brand,
 * mode and device UDP port defaults at start-up. The helpers fill the interface and port lists,
 * match device type codes to model names, and look up model types in lstDeviceMode. Project files
 * are stored as Base64 of a random AES IV followed by CBC ciphertext, using a key hashed from a
 * fixed phrase.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MELVILIX.BLCommand;
using MELVILIX.BLService;
using MELVILIX.DIComm;
using MELVILIX.VMModel;

namespace TNetManager
{
    /// <summary>
    /// 全局共享信息：设备、组、查找结果、通讯对象与配置
    /// </summary>
    public static class CCommonInfo
    {
        // 设备与组
        public static List<DeviceModel> lstDevices = new List<DeviceModel>();
        public static List<GroupModel> lstGroup = new List<GroupModel>();
        public static List<DeviceModeModel> lstDeviceMode = new List<DeviceModeModel>();
        /// <summary>
        /// The device currently picked in the UI; it starts as null.
        /// </summary>
        public static DeviceModel DeviceSelected;

        // 查找结果（串口 / 网络）
        public static List<FindDevice> lstFindDevices = new List<FindDevice>();
        /// <summary>
        /// Network discovery results, kept apart from the serial results in lstFindDevices.
        /// </summary>
        public static List<TCPFindDevice> lstTCPFindDevices = new List<TCPFindDevice>();
        public static int expectedFindTCPDeviceCount = 10;

        // 本机网卡与串口
        public static List<NetworkInterLocalInfo> lstnetworkInterLocalInfo = new List<NetworkInterLocalInfo>();
        /// <summary>
        /// GetComPorts replaces this list rather than adding to it.
        /// </summary>
        public static List<string> lstComPorts = new List<string>();

        // 品牌与通讯方式（启动时由设置文件给出）
        public static Company currentCompany = Company.DY;
        public static CommunicationMode communicationMode = CommunicationMode.TCP;

        // 通讯对象：只创建一次，卸载时总能使用
        public static readonly SerialCommunication WiredArrayCommunication = new SerialCommunication();
        public static readonly UDPCommunication UDPCommunication = new UDPCommunication();
        public static readonly TCPShortManager TcpShortManager = new TCPShortManager();
        // One long link per device: the program takes up to 64 devices (OperAddDevice).
        public static readonly TCPLongManager TcpLongManager = new TCPLongManager(64);

        /// <summary>
        /// The port the devices listen on for the discovery broadcast.
        /// </summary>
        public static int nUDPPort = 8887;
        public static int nTCPLongPort = 8889;

        // 监控设置
        public static bool bCurrentIsCentigrade = true;
        public static double dAirTemperature = 25.0;
        public static double dUpperTemperatureLimit = 80.0;

        public static bool bUpdateFirmware = false;

        /// <summary>
        /// Fills lstnetworkInterLocalInfo with this machine's IPv4 interfaces that are up, each with
        /// its broadcast address (address OR inverted mask).
        /// </summary>
        public static void CollectLocalAddresses()
        {
            // The whole list is replaced on each call, so earlier entries are dropped, and
            // addresses without an IPv4 mask are skipped.
            lstnetworkInterLocalInfo = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask != null)
                    .Select(a =>
                    {
                        byte[] ip = a.Address.GetAddressBytes(), mask = a.IPv4Mask.GetAddressBytes();
                        byte[] broadcast = ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray();
                        return new NetworkInterLocalInfo
                        {
                            LocalIP = a.Address,
                            SubnetMask = a.IPv4Mask,
                            BroadcastAddress = new IPAddress(broadcast),
                            InterfaceName = nic.Name
                        };
                    }))
                .ToList();
        }

        public static void GetComPorts()
        {
            lstComPorts = WiredArrayCommunication.GetComList();
        }

        /// <summary>
        /// True when the serial device type code names the model szDeviceName.
        /// </summary>
        public static bool CompareEnumNameByValue(byte deviceType, string szDeviceName)
        {
            // An undefined code gives false, because ToString on an undefined enum value would
            // return its digits.
            return Enum.IsDefined(typeof(DeviceType), deviceType) && ((DeviceType)deviceType).ToString() == szDeviceName;
        }

        /// <summary>
        /// True when the device type a unit reported over the network names the model szDeviceName.
        /// </summary>
        public static bool CompareEnumTCPNameByValue(byte deviceType, string szDeviceName)
        {
            // Network codes go through DeviceTypeMapper instead of the DeviceType enum used for
            // serial codes.
            return DeviceTypeMapper.GetDeviceName(deviceType) == szDeviceName;
        }

        /// <summary>
        /// The model type ("A", "SA") of a model name, or "" when the brand has no such model.
        /// </summary>
        public static string GetDeviceModelTypeByName(string szDeviceName)
        {
            // The first entry with that name wins, and a null szModeType also gives "".
            return lstDeviceMode.FirstOrDefault(p => p.szModeName == szDeviceName)?.szModeType ?? "";
        }

        // 工程文件加密：AES，随机IV置于密文之前，Base64保存
        private static readonly byte[] FileKey = SHA256.HashData(Encoding.UTF8.GetBytes("TNetManager project file"));

        public static string EncryptData(string plain)
        {
            // Aes.Create makes a fresh random IV, so the same text encrypts differently on each
            // call.
            using var aes = Aes.Create();
            aes.Key = FileKey;
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
            // CBC pads with PKCS7, so 5 bytes of text become one 16-byte block; with the 16-byte
            // IV in front that is 32 bytes, or 44 Base64 characters.
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string DecryptData(string cipher)
        {
            // Trim drops surrounding whitespace, such as a trailing newline, before decoding.
            byte[] data = Convert.FromBase64String(cipher.Trim());
            using var aes = Aes.Create();
            aes.Key = FileKey;
            // The first 16 bytes are the IV and the rest is the ciphertext, the layout EncryptData
            // writes; a wrong key or damaged data makes DecryptCbc throw a CryptographicException.
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }

        public static void SaveToFile(string filePath, string content)
        {
            // Overwrites any existing file and writes content as given, with no encryption of its
            // own.
            File.WriteAllText(filePath, content);
        }

        /// <summary>
        /// 工程文件内容（.dy）
        /// </summary>
        public class ConfigurationData
        {
            public List<DeviceModel> lstDevices { get; set; }
            /// <summary>
            /// Per-device EQ models; ApplyConfigurationData copies their bands onto the loaded
            /// devices, matched by device ID.
            /// </summary>
            public ObservableCollection<EQMainModel> lstEQMianModel { get; set; }
            public List<GroupModel> lstGroup { get; set; }
        }

        /// <summary>
        /// EQ预设文件内容（.dyeq）
        /// </summary>
        public class ConfigurationEQData
        {
            /// <summary>
            /// An EQ preset holds only the input bands, not the device or group data.
            /// </summary>
            public ObservableCollection<InputBandModel> InputBandModels { get; set; }
        }
    }
}
