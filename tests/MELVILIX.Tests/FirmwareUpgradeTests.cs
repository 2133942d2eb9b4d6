/*
 * Runs the firmware upgrade end to end through TCPLongManager against an in-process SimulatorHost.
 * Replies are matched by order: each helper sends one batch of commands, then waits for the next
 * FIRMWAREUPGRADE message that the manager raises. A test has to open the unit's long link with
 * AddDeviceAsync first, and one test leaves it closed to check the error path. The unit's stored
 * image is read back from the host to confirm the result.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using MELVILIX.BLService;
using MELVILIX.DIComm;
using static MELVILIX.BLService.TCPWACommunication;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;

namespace MELVILIX.Tests;

/// <summary>
/// The firmware upgrade over the long connection, with the frames built the way the upgrade
/// window builds them (start, again, start block, 1 KB blocks in 250-byte pieces, EOT, end block).
/// </summary>
public class FirmwareUpgradeTests : IDisposable
{
    private readonly SimulatorHost _host = new();
    private readonly TCPLongManager _manager = new();
    /// <summary>
    /// The channel is unbounded, so TryWrite in the event handler never fails for lack of room, and
    /// replies queue until a test reads them.
    /// </summary>
    private readonly Channel<TCPCommMessage> _replies = Channel.CreateUnbounded<TCPCommMessage>();

    public FirmwareUpgradeTests()
    {
        // Only upgrade messages are queued, so other traffic on the long link, such as keep-alive
        // replies, cannot be taken for an upgrade answer.
        _manager.MessageReceived += (_, m) => { if (m.PacketType == PacketType.FIRMWAREUPGRADE) _replies.Writer.TryWrite(m); };
    }

    public void Dispose()
    {
        _manager.Dispose();
        _host.Dispose();
    }

    /// <summary>
    /// All pieces go out as one batch of FirmwareDataTransfer commands to unit 1, and a single
    /// reply is awaited for the whole batch.
    /// </summary>
    private async Task<(byte cmd, byte status)> Send(params byte[][] pieces)
    {
        var commands = pieces.Select(p => new DeviceCommandInfo
        {
            DeviceId = 1, PacketType = PacketType.FIRMWAREUPGRADE, CmdType = (byte)FirmwareUpgradeCmdType.FirmwareDataTransfer,
            CmdData = p, IPDestination = SimulatorHost.Ip,
        }).ToList();
        return await SendCommands(commands);
    }

    private async Task<(byte cmd, byte status)> SendCommands(List<DeviceCommandInfo> commands)
    {
        await _manager.SendFirmwareUpgradeCommands(commands);
        using var timeout = new CancellationTokenSource(5000);
        // The token cancels the read after 5 seconds, so a missing reply fails the test instead of
        // hanging it.
        var reply = await _replies.Reader.ReadAsync(timeout.Token);
        // The status is the first data byte of the reply.
        return (reply.CmdType, reply.Data[0]);
    }

    private static DeviceCommandInfo Command(FirmwareUpgradeCmdType cmd, byte data) => new()
    {
        DeviceId = 1, PacketType = PacketType.FIRMWAREUPGRADE, CmdType = (byte)cmd, CmdData = new[] { data }, IPDestination = SimulatorHost.Ip,
    };

    /// <summary>
    /// Builds a 133-byte header block: 0x01, the sequence number and its complement, 128 bytes of
    /// payload, then their CRC. For example, seq 0 gives the prefix 01 00 FF.
    /// </summary>
    private static byte[] HeaderBlock(byte seq, byte[] first128)
    {
        byte[] crc = FirmwareParser.Crc16Modbus(first128);
        return new byte[] { 0x01, seq, (byte)(0xFF - seq) }.Concat(first128).Concat(crc).ToArray();
    }

    [Fact]
    public async Task UpgradeCompletesAndTheUnitHoldsTheImage()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "L208A_Ver1.0.4_20250101_Release.bin");
        var file = new byte[2600];
        new Random(7).NextBytes(file);
        file[2] = 0x00; file[3] = 0x10; // the image starts at offset 16
        File.WriteAllBytes(path, file);
        var info = FirmwareParser.ParseFirmwareFile(path);
        // With bytes 2..3 set to 00 10, the offset is 16.
        int offset = (info.FileData[2] << 8) | info.FileData[3];
        int count = FirmwareParser.SplitPacketCount(info.FileData);
        // The long link must be up before any upgrade command; the error test below leaves it
        // down.
        Assert.True(await _manager.AddDeviceAsync(1, SimulatorHost.Ip, _host.Options.TcpLongPort));

        Assert.Equal((byte)0x30, (await SendCommands(new() { Command(FirmwareUpgradeCmdType.FirmwareFileSendStart, 0xFF) })).cmd);
        Assert.Equal((byte)0x43, (await SendCommands(new() { Command(FirmwareUpgradeCmdType.FirmwareFileStartAgain, 0xFF) })).status);

        var start = new byte[128];
        // The size bytes from CalculateAlignedFirmwareSize fill the first four bytes of the start
        // block, and the rest stays zero.
        FirmwareParser.CalculateAlignedFirmwareSize(info.FileData).CopyTo(start, 0);
        Assert.Equal((byte)0x06, (await Send(HeaderBlock(0, start))).status);

        // The buffer is padded to whole 1024-byte blocks, so the tail of the last block is zeros.
        var padded = new byte[count * 1024];
        Array.Copy(info.FileData, offset, padded, 0, info.FileData.Length - offset);
        for (int i = 0; i < count; i++)
        {
            byte[] data = padded.Skip(i * 1024).Take(1024).ToArray();
            // The sequence runs from 1 to 254 and then wraps back to 1: i = 253 gives 254, and i =
            // 254 gives 1.
            byte seq = (byte)(i % 254 + 1);
            byte[] block = new byte[] { 0x02, seq, (byte)(255 - seq) }.Concat(data).Concat(FirmwareParser.Crc16Modbus(data)).ToArray();
            // Each block is 3 + 1024 + 2 = 1029 bytes and goes out in five pieces, four of 250
            // bytes and one of 29.
            Assert.Equal((byte)0x06, (await Send(block.Chunk(250).ToArray())).status);
        }
        // The EOT piece is expected to get status 0x15, not the 0x06 given to the data blocks.
        Assert.Equal((byte)0x15, (await Send(new byte[] { (byte)FirmwareFileSendEndStatus.EOT })).status);

        var end = new byte[128];
        // The end block carries the CRC of the whole padded image in its last two bytes and uses
        // sequence number count + 1.
        FirmwareParser.Crc16Modbus(padded).CopyTo(end, 126);
        Assert.Equal((byte)0x06, (await Send(HeaderBlock((byte)(count + 1), end))).status);
        // The unit is expected to hold exactly the bytes after the header, without the zero
        // padding.
        Assert.Equal(info.FileData.Skip(offset).ToArray(), _host.Unit(1).FirmwareImage);
    }

    [Fact]
    public async Task APieceThatCannotGoOutEndsTheRunWithAnError()
    {
        var errors = new ConcurrentQueue<CommErrorEventArgs>();
        _manager.Error += (_, e) => errors.Enqueue(e);

        // Two commands are sent without a long link, but only one error is expected, because the
        // first failure ends the run before the second command.
        await _manager.SendFirmwareUpgradeCommands(new() { Command(FirmwareUpgradeCmdType.FirmwareFileSendStart, 0xFF), Command(FirmwareUpgradeCmdType.FirmwareFileStartAgain, 0xFF) });

        Assert.Single(errors);   // the unit's long link is not up
    }

    [Fact]
    public async Task CorruptBlockIsRefusedAndCancelIsAcknowledged()
    {
        Assert.True(await _manager.AddDeviceAsync(1, SimulatorHost.Ip, _host.Options.TcpLongPort));
        var start = new byte[128];
        // Read low byte first, like the size bytes in the other test, 00 04 00 00 is 0x0400.
        start[0] = 0x00; start[1] = 0x04; // 1024 bytes
        Assert.Equal((byte)0x06, (await Send(HeaderBlock(0, start))).status);

        // A block of zeros with a CRC of 00 00, which the test expects not to match, so the unit
        // refuses it.
        var block = new byte[] { 0x02, 0x01, 0xFE }.Concat(new byte[1024]).Concat(new byte[] { 0x00, 0x00 }).ToArray();
        Assert.Equal((byte)0x15, (await Send(block.Chunk(250).ToArray())).status);

        var cancel = await SendCommands(new() { Command(FirmwareUpgradeCmdType.FirmwareProgressCancel, (byte)FirmwareProgressCancelStatus.Cancel) });
        Assert.Equal(((byte)FirmwareUpgradeCmdType.AcknowledgeReply, (byte)0x06), cancel);
        // No image is stored after a refused block followed by a cancel.
        Assert.Null(_host.Unit(1).FirmwareImage);
    }
}
