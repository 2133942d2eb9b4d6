// Stand-in for the amplifier/DSP units, which these machines lack: the unit's side of the
// firmware upgrade (XMODEM-1K style blocks over the TCP long connection).
using MELVILIX.BLService;
using static MELVILIX.BLService.TCPWACommunication;

namespace DeviceSimulator;

public class FirmwareReceiver
{
    private const int BlockLength = 3 + 1024 + 2;
    private readonly List<byte> _block = new();
    private readonly List<byte> _image = new();
    private int _length = -1;
    private bool _eotSeen;

    private static bool CrcMatches(byte[] block, int start, int count) =>
        FirmwareParser.Crc16Modbus(block.Skip(start).Take(count).ToArray()).SequenceEqual(block.Skip(start + count).Take(2));

    private void Reset()
    {
        _block.Clear();
        _image.Clear();
        _length = -1;
        _eotSeen = false;
    }

    /// <summary>Returns the reply (command, status byte) to one upgrade frame, or null for none.</summary>
    public (byte cmd, byte status)? Handle(SimulatedUnit unit, FirmwareUpgradeCmdType cmd, byte[] data)
    {
        const byte reply = (byte)FirmwareUpgradeCmdType.AcknowledgeReply;
        const byte ack = (byte)AcknowledgeReplyStatus.ACK, nak = (byte)AcknowledgeReplyStatus.NAK;
        switch (cmd)
        {
            case FirmwareUpgradeCmdType.FirmwareFileSendStart:
                Reset();
                return ((byte)FirmwareUpgradeCmdType.FirmwareFileSendStart, (byte)FirmwareFileSendStartStatus.Start);
            case FirmwareUpgradeCmdType.FirmwareFileStartAgain:
                return (reply, (byte)AcknowledgeReplyStatus.HandShake);
            case FirmwareUpgradeCmdType.FirmwareProgressCancel:
                Reset();
                return (reply, ack);
            case FirmwareUpgradeCmdType.FirmwareDataTransfer:
                break;
            default:
                return null;
        }

        if (_block.Count > 0 || (data.Length > 0 && data[0] == 0x02))
        {
            // A data block comes in fragments: 02, seq, ~seq, 1024 bytes, CRC16.
            _block.AddRange(data);
            if (_block.Count < BlockLength) return null;
            byte[] block = _block.ToArray();
            _block.Clear();
            int expectedSeq = (_image.Count / 1024 % 254) + 1;
            if (block[1] != expectedSeq || block[2] != 255 - block[1] || !CrcMatches(block, 3, 1024)) return (reply, nak);
            _image.AddRange(block.Skip(3).Take(1024));
            return (reply, ack);
        }
        if (data.Length == 1 && data[0] == (byte)FirmwareFileSendEndStatus.EOT)
        {
            _eotSeen = true;
            return (reply, nak);
        }
        if (data.Length == 133 && data[0] == 0x01 && data[2] == 255 - data[1] && CrcMatches(data, 3, 128))
        {
            if (!_eotSeen)
            {
                // Start block: the image length, little-endian, in the first four bytes.
                Reset();
                _length = BitConverter.ToInt32(data, 3);
                return (reply, ack);
            }
            // End block: bytes 126..127 hold the CRC16 of the whole 1 KB-padded image.
            bool whole = _length >= 0 && _length <= _image.Count
                && FirmwareParser.Crc16Modbus(_image.ToArray()).SequenceEqual(data.Skip(3 + 126).Take(2));
            if (whole) unit.FirmwareImage = _image.Take(_length).ToArray();
            Reset();
            return (reply, whole ? ack : nak);
        }
        return (reply, nak);
    }
}
