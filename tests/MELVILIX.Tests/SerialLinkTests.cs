/*
 * Runs the serial jobs end to end: socat links two pseudo-terminals, the simulator owns one end
 * and SerialCommunication owns the other at 9600 baud, and each test sends frames built by
 * DYDataPacketBuilder and reads the replies. The constructor has to wait until socat's links exist
 * before either side opens them. Dispose closes the port and the simulator before it kills socat
 * and deletes the temporary directory.
 */
using System.Diagnostics;
using MELVILIX.BLService;
using MELVILIX.DIComm;

namespace MELVILIX.Tests;

/// <summary>The RS485 jobs through SerialCommunication over a socat pseudo-terminal pair.</summary>
public class SerialLinkTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly Process _socat;
    private readonly SimulatorHost _host;
    private readonly SerialCommunication _serial = new();

    public SerialLinkTests()
    {
        string device = Path.Combine(_dir, "device"), pc = Path.Combine(_dir, "pc");
        // The raw,echo=0 options keep the terminals from changing or echoing bytes, so frames pass
        // through unchanged.
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={device} pty,raw,echo=0,link={pc}"));
        SimulatorHost.WaitUntil(() => File.Exists(device) && File.Exists(pc)).Wait();
        _host = new SimulatorHost(device);
        Assert.True(_serial.Connect(new SerialCommParams(pc, 9600)));
    }

    public void Dispose()
    {
        _serial.Dispose();
        _host.Dispose();
        _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each helper frame is a CALL to an L208A, with a 32-byte zero payload unless one is given,
    /// which fills the payload area exactly.
    /// </summary>
    private static byte[] Frame(byte id, DeviceCmdType cmd, byte[] payload = null) =>
        DYDataPacketBuilder.CreateDeviceControlPacket(id, PacketType.CALL, DeviceType.L208A, cmd, payload ?? new byte[32]);

    /// <summary>
    /// Requests always go to unit 1 and give up after 2000 ms.
    /// </summary>
    private Task<CommMessage> Ask(DeviceCmdType cmd, byte[] payload = null) =>
        _serial.SendMessageAndWaitForResponseAsync(Frame(1, cmd, payload), 2000);

    [Fact]
    public async Task OverlappingRequestsToOneUnitKeepTheLaterWaiter()
    {
        // Ten control frames to an absent unit go ahead, so the first request times out unsent.
        for (int i = 0; i < 10; i++) _serial.SendMessage(Frame(3, DeviceCmdType.STATE), isControlCommand: true);
        // This 100 ms request waits in the queue behind the control frames, and the next request
        // to the same unit takes over as the waiter for unit 1's reply.
        var first = _serial.SendMessageAndWaitForResponseAsync(Frame(1, DeviceCmdType.STATE), 100);
        var second = Ask(DeviceCmdType.STATE);

        Assert.Equal(PacketType.CALL, (await first).PacketType);   // timed out: the request itself
        Assert.Equal(PacketType.EMIT, (await second).PacketType);
    }

    [Fact]
    public async Task BroadcastReachesEveryUnit()
    {
        // Although it is built for id 1, a broadcast frame is acted on by both units.
        _serial.BroadcastMessage(Frame(1, DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(true)));

        Assert.True(await SimulatorHost.WaitUntil(() => _host.Unit(1).Mute && _host.Unit(2).Mute));
    }

    [Fact]
    public async Task StateReplyCarriesTheUnitsValuesAndMuteChangesIt()
    {
        _host.Unit(1).Gain = -10;
        _host.Unit(1).Hpf = 80;

        var state = await Ask(DeviceCmdType.STATE);
        Assert.Equal((DeviceCmdType.STATE, PacketType.EMIT), (state.CmdType, state.PacketType));
        // Offsets 21, 13 and 17 carry the gain, the high-pass and the mute flag; a gain of −10
        // reads as 70 and a high-pass of 80 reads as 80.
        Assert.Equal((70, 80, 0), (state.Data[21], state.Data[13], state.Data[17]));

        var muted = await Ask(DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(true));
        Assert.Equal(DeviceCmdType.MUTE, muted.CmdType);
        Assert.True(_host.Unit(1).Mute);
        // The mute turns offset 17 from 0 to 1 in the next state reply.
        Assert.Equal(1, (await Ask(DeviceCmdType.STATE)).Data[17]);
    }

    [Fact]
    public async Task EqQueryReturnsTwoBandRecords()
    {
        _host.Unit(1).Bands[3].Gain = 4.5;
        _host.Unit(1).Bands[3].Enabled = false;

        var reply = await Ask(DeviceCmdType.EQ3EQ4);
        Assert.Equal(DeviceCmdType.EQ3EQ4, reply.CmdType);
        Assert.Equal((byte)0x00, reply.Data[0]);       // band 3 active
        Assert.Equal((byte)0xFF, reply.Data[9]);       // band 4 bypassed
        // Each band record is nine bytes long, so band 4's gain sits at 9 + 7 = 16.
        Assert.Equal(195, (reply.Data[16] << 8) | reply.Data[17]); // (4.5 + 15) * 10
    }

    [Fact]
    public async Task BandSetIsReadBackByItsPairQuery()
    {
        // Band 6: high shelf, 2500 Hz, Q 1.41, 24 dB/oct, -3.5 dB, active.
        var set = await Ask(DeviceCmdType.EQ6, DeviceCmdTypeData.CreateEqTransData(true, 2, 2500, 1.41, 2, -3.5));
        Assert.Equal(DeviceCmdType.EQ6, set.CmdType);

        var reply = await Ask(DeviceCmdType.EQ5EQ6);
        Assert.Equal(DeviceCmdType.EQ5EQ6, reply.CmdType);
        // Band 6's record starts at offset 9: the active flag 0x00, then 2500 as 0x09C4, Q 1.41 as
        // 141, and −3.5 dB as (−3.5 + 15) × 10 = 115.
        Assert.Equal(new byte[] { 0x00, 4, 0x09, 0xC4, 0, 141, 3, 0, 115 }, reply.Data.Skip(9).Take(9));
        Assert.Equal(1000, (reply.Data[2] << 8) | reply.Data[3]);  // band 5 untouched
    }

    [Fact]
    public async Task ModeAndAacSwitchesShowInTheNextState()
    {
        // Both mode and AAC start at 1, which reads as off.
        Assert.Equal((1, 1), ((await Ask(DeviceCmdType.STATE)).Data[24], (await Ask(DeviceCmdType.STATE)).Data[25]));

        await Ask(DeviceCmdType.MODESWITCH, DeviceCmdTypeData.CreateModeSwitchData(true));
        await Ask(DeviceCmdType.AACSWITCH, DeviceCmdTypeData.CreateAACSwitchData(true));
        var state = await Ask(DeviceCmdType.STATE);
        Assert.Equal((0, 0), (state.Data[24], state.Data[25]));   // 0x00 reads as on

        await Ask(DeviceCmdType.AACSWITCH, DeviceCmdTypeData.CreateAACSwitchData(false));
        // Turning AAC off again puts 1 back at offset 25.
        Assert.Equal(1, (await Ask(DeviceCmdType.STATE)).Data[25]);
    }
}
