/*
 * Sends commands through the short-connection, long-connection and UDP paths to an in-process
 * simulator that holds units 1 and 2, then reads the changed unit state back through
 * SimulatorHost. xUnit builds a new instance for each test, so every test gets its own simulator
 * and ports, and Dispose stops them. Results are polled with WaitUntil rather than read at once,
 * and managers that hold a long connection are disposed in finally blocks.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using MELVILIX.BLService;
using MELVILIX.BLSignal;
using MELVILIX.DIComm;
using static MELVILIX.BLService.TCPWACommunication;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;

namespace MELVILIX.Tests;

/// <summary>The network jobs through the real MELVILIX.BLService/MELVILIX.DIComm classes against the device stand-in.</summary>
public class NetworkJobTests : IDisposable
{
    private readonly SimulatorHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Each short manager is bound to this host's short-connection port, and the tests dispose it
    /// with using.
    /// </summary>
    private TCPShortManager ShortManager() => new(_host.Options.TcpShortPort);

    [Fact]
    public async Task DiscoveryFindsBothUnits()
    {
        var replies = new ConcurrentBag<TCPCommMessage>();
        using var udp = new UDPCommunication();
        udp.MessageReceived += (_, m) => replies.Add(m);
        Assert.True(udp.Connect(new UDPCommParams { Port = _host.Options.PcUdpPort }));
        Assert.True(udp.IsConnected);

        var call = new TCPCommMessage
        {
            DeviceId = 0,
            PacketType = PacketType.CONN,
            CmdType = (byte)DeviceConnCmdType.Call,
            Data = Encoding.ASCII.GetBytes("Velnotro"),
        };
        var nic = new NetworkInterLocalInfo { LocalIP = IPAddress.Loopback, BroadcastAddress = IPAddress.Parse("127.255.255.255") };
        // The call goes out over the loopback interface, so both simulated units can answer on
        // PcUdpPort.
        udp.FindDevicesMultiNIC(call, _host.Options.UdpPort, nic, 2);

        // Counting distinct ids keeps repeated replies from one unit from ending the wait early.
        Assert.True(await SimulatorHost.WaitUntil(() => replies.Select(r => r.DeviceId).Distinct().Count() == 2));
        var unit2 = replies.First(r => r.DeviceId == 2);
        Assert.Equal((PacketType.CONN, (byte)DeviceConnCmdType.CallReply), (unit2.PacketType, unit2.CmdType));
        Assert.Equal("L110A", DeviceTypeMapper.GetDeviceName(unit2.Data[0]));
        // The reply data is the device type byte followed by the firmware string, here the values
        // SimulatorHost gives unit 2.
        Assert.Equal("1.0.4", Encoding.ASCII.GetString(unit2.Data, 1, unit2.Data.Length - 1));
        Assert.Equal(SimulatorHost.Ip, unit2.IPAddress);
    }

    [Fact]
    public async Task ShortConnectionSetsChangeTheUnit()
    {
        using var manager = ShortManager();
        var sent = new ConcurrentBag<TCPCommMessage>();
        manager.MessageSent += (_, m) => sent.Add(m);

        await manager.SendDeviceCommand(1, PacketType.OUTPUT1, (byte)OutputCmdType.Mute, new[] { (byte)MuteStatus.Mute }, SimulatorHost.Ip);
        await manager.SendDeviceCommand(1, PacketType.OUTPUT1, (byte)OutputCmdType.Gain, UtilBaseInfo.ConvertTCPGainToCmdData(-6.5), SimulatorHost.Ip);

        Assert.True(await SimulatorHost.WaitUntil(() => _host.Unit(1).Mute && _host.Unit(1).Gain == -6.5));
        // Unit 2 stays unmuted, so the command reached only the unit whose id it carried.
        Assert.False(_host.Unit(2).Mute);
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public async Task BatchAppliesEveryCommandForOneUnit()
    {
        var commands = new List<DeviceCommandInfo>();
        void Add(OutputCmdType code, byte[] data) => commands.Add(new DeviceCommandInfo
        {
            DeviceId = 2, PacketType = PacketType.OUTPUT1, CmdType = (byte)code, CmdData = data, IPDestination = SimulatorHost.Ip,
        });
        // All four commands go to band 3 of unit 2, which the simulator keeps at Bands[2].
        Add(OutputCmdType.EqBand3Frequency, TCPDeviceCmdTypeData.CreateEQBandFrequencyData(1250));
        Add(OutputCmdType.EqBand3Q, TCPDeviceCmdTypeData.CreateEQBandQData(1.15));
        Add(OutputCmdType.EqBand3Boost, TCPDeviceCmdTypeData.CreateEQBandBoostData(-4.5));
        Add(OutputCmdType.EqBand3FilterType, TCPDeviceCmdTypeData.CreateEqBandFilterTypeData(5));

        using var manager = ShortManager();
        await manager.SendDeviceBatchCommands(commands);

        var band = _host.Unit(2).Bands[2];
        // The test waits on the filter type, the last command sent, before it checks the three
        // earlier fields.
        Assert.True(await SimulatorHost.WaitUntil(() => band.TypeIndex == 5));
        Assert.Equal((1250, 1.15, -4.5), (band.Frequency, band.Q, band.Gain));
    }

    [Fact]
    public async Task LongConnectionSyncReturnsTheUnitsItems()
    {
        // The gain is set before the sync starts, so the gain item in the sync stream carries a
        // known value.
        _host.Unit(1).Gain = -12;
        var items = new ConcurrentQueue<TCPCommMessage>();
        var manager = new TCPLongManager();
        manager.MessageReceived += (_, m) => items.Enqueue(m);
        try
        {
            Assert.True(await manager.AddDeviceAsync(1, SimulatorHost.Ip, _host.Options.TcpLongPort));
            await manager.SendDeviceCommand(1, PacketType.SYNCH, (byte)DeviceSynchCmdType.SyncStart, new[] { (byte)SyncStartStatus.Start }, SimulatorHost.Ip);

            Assert.True(await SimulatorHost.WaitUntil(() => items.Count >= 64));
            Assert.All(items.Where(m => m.PacketType == PacketType.SYNCH), m => Assert.Equal((byte)DeviceSynchCmdType.SyncPacket, m.CmdType));
            // Each sync item's data begins with the packet type and command it mirrors, and Single
            // also checks that the gain item appears exactly once.
            var gain = items.Single(m => m.Data[0] == (byte)PacketType.OUTPUT1 && m.Data[1] == (byte)OutputCmdType.Gain).Data;
            Assert.Equal(2, gain[2]);
            // Bytes 3 and 4 hold the gain, high byte first: (−12 + 100) × 10 = 880, and 880 / 10 −
            // 100 gives −12 back.
            Assert.Equal(-12, ((gain[3] << 8) | gain[4]) / 10 - 100);
        }
        finally
        {
            // The manager is disposed in finally so the long connection closes even when an
            // assertion throws.
            manager.Dispose();
        }
    }

    [Fact]
    public async Task LongConnectionBatchSendsEveryCommandInOrder()
    {
        var manager = new TCPLongManager();
        try
        {
            Assert.True(await manager.AddDeviceAsync(2, SimulatorHost.Ip, _host.Options.TcpLongPort));
            // The command codes EqBand1Frequency + n set bands 1 to 3 to 1000, 1500 and 2500 Hz,
            // and a fourth command then sets band 1 to 3000.
            var commands = new[] { 1000, 1500, 2500 }.Select((f, n) => new DeviceCommandInfo
            {
                DeviceId = 2, PacketType = PacketType.OUTPUT1, CmdType = (byte)((byte)OutputCmdType.EqBand1Frequency + n),
                CmdData = TCPDeviceCmdTypeData.CreateEQBandFrequencyData(f), IPDestination = SimulatorHost.Ip,
            }).Append(new DeviceCommandInfo
            {
                DeviceId = 2, PacketType = PacketType.OUTPUT1, CmdType = (byte)OutputCmdType.EqBand1Frequency,
                CmdData = TCPDeviceCmdTypeData.CreateEQBandFrequencyData(3000), IPDestination = SimulatorHost.Ip,
            }).ToList();

            await manager.SendDeviceBatchCommands(commands);

            var bands = _host.Unit(2).Bands;
            // Band 1 ends at 3000 only if the later command ran after the first one, so this
            // checks order as well as delivery.
            Assert.True(await SimulatorHost.WaitUntil(() => bands[0].Frequency == 3000));
            Assert.Equal((1500, 2500), (bands[1].Frequency, bands[2].Frequency));
        }
        finally
        {
            manager.Dispose();
        }
    }

    [Fact]
    public async Task LevelUploadSendsParsableLevelFrames()
    {
        _host.Unit(1).Gain = 5;
        var frames = new ConcurrentQueue<TCPCommMessage>();
        using var udp = new UDPCommunication();
        // Only level-upload frames are kept; any other UDP traffic on the port is ignored.
        udp.MessageReceived += (_, m) => { if (m.PacketType == PacketType.UDPUPLOAD) frames.Enqueue(m); };
        Assert.True(udp.Connect(new UDPCommParams { Port = _host.Options.PcUdpPort }));

        using var manager = ShortManager();
        await manager.SendDeviceCommand(1, PacketType.TCPCONTROL, (byte)TcpControlCmdType.LevelUpload, new[] { (byte)LevelUploadStatus.UploadEnable }, SimulatorHost.Ip);

        Assert.True(await SimulatorHost.WaitUntil(() => !frames.IsEmpty));
        frames.TryDequeue(out var frame);
        Assert.Equal((ushort)1, frame.DeviceId);
        // Each frame holds at least two five-byte level groups, read here with the parser that
        // LevelFrameTests covers.
        Assert.Equal(-20, udp.ParseUDPLevelData(frame.Data, 0).NcurValue);
        Assert.Equal(-15, udp.ParseUDPLevelData(frame.Data, 1).NcurValue);

        await manager.SendDeviceCommand(1, PacketType.TCPCONTROL, (byte)TcpControlCmdType.LevelUpload, new[] { (byte)LevelUploadStatus.UploadDisable }, SimulatorHost.Ip);
        // Disabling is checked through the unit's flag rather than by waiting for frames to stop.
        Assert.True(await SimulatorHost.WaitUntil(() => !_host.Unit(1).LevelUpload));
    }

    [Fact]
    public async Task ControlCommandsChangeIdAndAddressing()
    {
        using var manager = ShortManager();
        // Twelve bytes: the address, the mask and the gateway, four bytes each.
        byte[] ipMaskGateway = { 127, 0, 0, 9, 255, 0, 0, 0, 127, 0, 0, 1 };
        // This is sent while the unit still has id 2; after ModifyId the unit is found only under
        // id 7.
        await manager.SendDeviceCommand(2, PacketType.TCPCONTROL, (byte)TcpControlCmdType.SetStaticIp, ipMaskGateway, SimulatorHost.Ip);
        // The new id 7 is sent as two bytes, high byte first.
        await manager.SendDeviceCommand(2, PacketType.TCPCONTROL, (byte)TcpControlCmdType.ModifyId, new byte[] { 0x00, 0x07 }, SimulatorHost.Ip);

        Assert.True(await SimulatorHost.WaitUntil(() => _host.Unit(7) != null));
        Assert.False(_host.Unit(7).Dhcp);
        Assert.Equal(ipMaskGateway, _host.Unit(7).StaticIp);
        // The unit moved to id 7 rather than being copied, so id 2 no longer resolves.
        Assert.Null(_host.Unit(2));
    }
}
