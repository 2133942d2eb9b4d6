// Stand-in for the amplifier/DSP units, which these machines lack. It listens on loopback only:
// UDP discovery, TCP short connections (parameter sets), the TCP long connection (keep-alive,
// sync, level upload, firmware upgrade) and, optionally, one serial port (RS485 frames).
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MELVILIX.BLService;
using static MELVILIX.BLService.TCPWACommunication;
using TcpFrameBuilder = MELVILIX.BLService.TCPWACommunication.DYDataPacketBuilder;
using SerialFrameBuilder = MELVILIX.BLService.DYDataPacketBuilder;
using SerialPacketType = MELVILIX.BLService.PacketType;
using DYDataPacket = MELVILIX.BLService.DYDataPacket;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;

namespace DeviceSimulator;

public class SimulatorOptions
{
    public IPAddress Address = IPAddress.Loopback;
    public int UdpPort = 8887;
    public int PcUdpPort = 8888;
    public int TcpShortPort = 8888;
    public int TcpLongPort = 8889;
    public string SerialPath;
    public List<SimulatedUnit> Units = new();
}

public class Simulator : IDisposable
{
    private readonly SimulatorOptions _options;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<IDisposable> _resources = new();
    private UdpClient _udpSender;

    public IReadOnlyList<SimulatedUnit> Units => _options.Units;

    public Simulator(SimulatorOptions options)
    {
        if (!IPAddress.IsLoopback(options.Address))
            throw new ArgumentException("The simulator listens on a loopback address only.");
        _options = options;
    }

    public SimulatedUnit Unit(ushort id) => _options.Units.FirstOrDefault(u => u.Id == id);

    public void Start()
    {
        _udpSender = new UdpClient(new IPEndPoint(_options.Address, 0));
        _resources.Add(_udpSender);
        // Broadcasts to the loopback net reach only a socket bound to its broadcast address.
        byte[] a = _options.Address.GetAddressBytes();
        var discovery = new UdpClient(new IPEndPoint(new IPAddress(new byte[] { a[0], 255, 255, 255 }), _options.UdpPort));
        _resources.Add(discovery);
        _ = DiscoveryLoop(discovery);
        StartTcp(_options.TcpShortPort, longConnection: false);
        StartTcp(_options.TcpLongPort, longConnection: true);
        _ = LevelLoop();
        if (_options.SerialPath != null)
        {
            var port = new SerialPort(_options.SerialPath, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 500 };
            port.Open();
            _resources.Add(port);
            _ = Task.Run(() => SerialLoop(port));
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        foreach (var r in _resources) r.Dispose();
    }

    private static byte[] Frame(ushort id, PacketType type, byte cmd, byte[] data) =>
        TcpFrameBuilder.CreateDeviceControlPacket(id, (byte)type, cmd, data);

    #region UDP: discovery and level upload
    private async Task DiscoveryLoop(UdpClient socket)
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult res;
            try { res = await socket.ReceiveAsync(_cts.Token); }
            catch (Exception) { return; }
            byte[] f = res.Buffer;
            if (f.Length < 8 || f[0] != 0x44 || f[3] != (byte)PacketType.CONN || f[4] != (byte)DeviceConnCmdType.Call) continue;
            if (Encoding.ASCII.GetString(f, 6, Math.Min(f[5], f.Length - 8)) != "Velnotro") continue;
            foreach (var unit in _options.Units)
            {
                byte[] data = new[] { unit.DeviceType }.Concat(Encoding.ASCII.GetBytes(unit.Firmware)).ToArray();
                await SendToPc(Frame(unit.Id, PacketType.CONN, (byte)DeviceConnCmdType.CallReply, data));
            }
        }
    }

    private Task SendToPc(byte[] frame) =>
        _udpSender.SendAsync(frame, frame.Length, new IPEndPoint(_options.Address, _options.PcUdpPort));

    private async Task LevelLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(200, _cts.Token);
                foreach (var unit in _options.Units.Where(u => u.LevelUpload))
                {
                    byte[] data;
                    lock (unit.Lock) data = unit.LevelData();
                    await SendToPc(Frame(unit.Id, PacketType.UDPUPLOAD, (byte)UdpUploadCmdType.UploadData, data));
                }
            }
            catch (Exception) { return; }
        }
    }
    #endregion

    #region TCP: short and long connections
    private void StartTcp(int port, bool longConnection)
    {
        var listener = new TcpListener(_options.Address, port);
        listener.Start();
        _resources.Add(listener.Server);
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(_cts.Token); }
                catch (Exception) { return; }
                _ = ServeTcp(client, longConnection);
            }
        });
    }

    private async Task ServeTcp(TcpClient client, bool longConnection)
    {
        using (client)
        {
            var stream = client.GetStream();
            var buffer = new List<byte>();
            var read = new byte[4096];
            var upgrade = new FirmwareReceiver();
            var writeLock = new SemaphoreSlim(1);
            async Task Reply(byte[] frame)
            {
                await writeLock.WaitAsync();
                try { await stream.WriteAsync(frame); } finally { writeLock.Release(); }
            }
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    int n = await stream.ReadAsync(read, _cts.Token);
                    if (n == 0) return;
                    buffer.AddRange(read.Take(n));
                    while (TryTakeFrame(buffer, out var frame))
                    {
                        foreach (var reply in HandleFrame(frame, longConnection, upgrade))
                            await Reply(reply);
                    }
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>Takes one 0x44 frame (SOF, id, type, cmd, LEN, data, CRC, EOF) off the buffer.</summary>
    private static bool TryTakeFrame(List<byte> buffer, out byte[] frame)
    {
        frame = null;
        while (true)
        {
            int start = buffer.IndexOf(0x44);
            if (start < 0) { buffer.Clear(); return false; }
            buffer.RemoveRange(0, start);
            if (buffer.Count < 6) return false;
            int total = 8 + buffer[5];
            if (buffer.Count < total) return false;
            if (buffer[total - 1] != 0x59) { buffer.RemoveAt(0); continue; }
            frame = buffer.Take(total).ToArray();
            buffer.RemoveRange(0, total);
            return true;
        }
    }

    /// <summary>Applies one frame to its unit and returns the frames to send back on the same link.</summary>
    private IEnumerable<byte[]> HandleFrame(byte[] frame, bool longConnection, FirmwareReceiver upgrade)
    {
        ushort id = (ushort)((frame[1] << 8) | frame[2]);
        var type = (PacketType)frame[3];
        byte cmd = frame[4];
        byte[] data = frame.Skip(6).Take(frame[5]).ToArray();
        var unit = Unit(id);
        var replies = new List<byte[]>();
        if (unit == null) return replies;
        lock (unit.Lock)
        {
            switch (type)
            {
                case PacketType.OUTPUT1:
                    unit.ApplyOutput(cmd, data);
                    break;
                case PacketType.CONN when cmd == (byte)DeviceConnCmdType.Connect && data.Length > 0:
                    unit.Connected = data[0] == (byte)ConnectStatus.Connected;
                    break;
                case PacketType.TCPCONTROL:
                    switch ((TcpControlCmdType)cmd)
                    {
                        case TcpControlCmdType.KeepAlive:
                            replies.Add(Frame(unit.Id, PacketType.TCPCONTROL, cmd, new[] { (byte)KeepaliveStatus.KeepAlive }));
                            break;
                        case TcpControlCmdType.LevelUpload when data.Length > 0:
                            unit.LevelUpload = data[0] == (byte)LevelUploadStatus.UploadEnable;
                            break;
                        case TcpControlCmdType.SetDhcp:
                            unit.Dhcp = true;
                            break;
                        case TcpControlCmdType.SetStaticIp when data.Length == 12:
                            unit.Dhcp = false;
                            unit.StaticIp = data;
                            break;
                        case TcpControlCmdType.ModifyId when data.Length >= 2:
                            unit.Id = (ushort)((data[0] << 8) | data[1]);
                            break;
                    }
                    break;
                case PacketType.SYNCH when longConnection && cmd == (byte)DeviceSynchCmdType.SyncStart:
                    foreach (var item in unit.SyncItems())
                        replies.Add(Frame(unit.Id, PacketType.SYNCH, (byte)DeviceSynchCmdType.SyncPacket, item));
                    break;
                case PacketType.SETPARMD when cmd == (byte)TCPDeviceCmdType.SubHPF:
                    unit.ApplyOutput((byte)OutputCmdType.HpfFrequency, data);
                    break;
                case PacketType.SETPARMD when cmd == (byte)TCPDeviceCmdType.SubLPF:
                    unit.ApplyOutput((byte)OutputCmdType.LpfFrequency, data);
                    break;
                case PacketType.SETPARMD:
                case PacketType.CMDPARMD:
                    unit.OtherCommands[((byte)type, cmd)] = data;
                    break;
                case PacketType.FIRMWAREUPGRADE when longConnection:
                    var answer = upgrade.Handle(unit, (FirmwareUpgradeCmdType)cmd, data);
                    if (answer != null)
                        replies.Add(Frame(unit.Id, PacketType.FIRMWAREUPGRADE, answer.Value.cmd, new[] { answer.Value.status }));
                    break;
            }
        }
        return replies;
    }
    #endregion

    #region Serial: 40-byte frames
    private void SerialLoop(SerialPort port)
    {
        var buffer = new List<byte>();
        var read = new byte[256];
        while (!_cts.IsCancellationRequested)
        {
            int n;
            try { n = port.Read(read, 0, read.Length); }
            catch (TimeoutException) { continue; }
            catch (Exception) { return; }
            buffer.AddRange(read.Take(n));
            while (true)
            {
                int start = Enumerable.Range(0, Math.Max(0, buffer.Count - 1)).FirstOrDefault(i => buffer[i] == 0x52 && buffer[i + 1] == 0x53, -1);
                if (start < 0 || buffer.Count - start < DYDataPacket.PACKAGE_LENGTH) break;
                byte[] frame = buffer.Skip(start).Take(DYDataPacket.PACKAGE_LENGTH).ToArray();
                buffer.RemoveRange(0, start + (frame[39] == DYDataPacket.END_MARK ? DYDataPacket.PACKAGE_LENGTH : 2));
                if (frame[39] != DYDataPacket.END_MARK) continue;
                byte[] reply = HandleSerial(frame);
                if (reply != null) port.Write(reply, 0, reply.Length);
            }
        }
    }

    private byte[] HandleSerial(byte[] frame)
    {
        var unit = Unit(frame[2]);
        if (unit == null) return null;
        var cmd = (DeviceCmdType)frame[5];
        byte[] data = frame.Skip(DYDataPacket.HEADER_LENGTH).Take(DYDataPacket.DATA_LENGTH).ToArray();
        byte[] payload;
        lock (unit.Lock)
        {
            if (cmd == DeviceCmdType.STATE) payload = unit.SerialState();
            else if (cmd == DeviceCmdType.DeviceFirmwareName)
                payload = System.Text.Encoding.ASCII.GetBytes($"{(DeviceType)unit.DeviceType} {unit.Firmware}");
            else if (cmd == DeviceCmdType.NoCmd) payload = new byte[DYDataPacket.DATA_LENGTH];
            else if (cmd >= DeviceCmdType.EQ1EQ2 && cmd <= DeviceCmdType.EQ7EQ8) payload = unit.SerialBands((cmd - DeviceCmdType.EQ1EQ2) * 2);
            else if (unit.ApplySerial(cmd, data)) payload = data;
            else return null;
        }
        return SerialFrameBuilder.CreateDeviceControlPacket((byte)unit.Id, SerialPacketType.EMIT, (DeviceType)unit.DeviceType, cmd, payload);
    }
    #endregion
}
