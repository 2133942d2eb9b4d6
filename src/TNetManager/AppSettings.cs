using System.IO;
using System.Text.Json;
using MELVILIX.BLCommand;
using MELVILIX.DIComm;

namespace TNetManager
{
    /// <summary>
    /// 程序设置：TNetManager.settings.json，随程序发布在程序目录中
    /// </summary>
    public class AppSettings
    {
        public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "TNetManager.settings.json");

        public static AppSettings Current { get; set; } = new AppSettings();

        public Company Company { get; set; } = Company.DY;
        public CommunicationMode CommunicationMode { get; set; } = CommunicationMode.TCP;
        /// <summary>
        /// The port the devices listen on for the discovery broadcast.
        /// </summary>
        public int DeviceUdpPort { get; set; } = 8887;
        /// <summary>
        /// The port this PC listens on for discovery replies and level frames.
        /// </summary>
        public int PcUdpPort { get; set; } = 8888;
        public string SerialPort { get; set; } = "COM1";
        public int SerialBaudRate { get; set; } = 9600;

        public static AppSettings Load(string path)
        {
            var options = new JsonSerializerOptions { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
            return File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), options) : new AppSettings();
        }

        public void Apply()
        {
            CCommonInfo.currentCompany = Company;
            CCommonInfo.communicationMode = CommunicationMode;
            CCommonInfo.nUDPPort = DeviceUdpPort;
        }
    }
}
