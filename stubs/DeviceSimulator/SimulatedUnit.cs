// Stand-in for the amplifier/DSP units, which these machines lack: the state of one simulated
// unit and how it changes on each command it receives.
using MELVILIX.BLService;
using static MELVILIX.BLService.TCPWACommunication;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;

namespace DeviceSimulator;

public class SimulatedBand
{
    public bool Enabled = true;
    public int TypeIndex;          // app index: 0 PEQ, 1 low shelf, 2 high shelf, 3 low-pass, 4 high-pass, 5 notch
    public int Frequency;
    public double Q = 1.0;
    public byte Slope = 1;         // protocol value 1..4
    public double Gain;
}

public class SimulatedUnit
{
    public ushort Id;
    public byte DeviceType;
    public string Firmware;

    public bool Connected;
    public bool Mute;
    public double Gain;
    public int Hpf;
    public int Lpf = 120;
    public int DelaySamples;
    public bool Polarity;
    public bool ModeSwitch;
    public byte Mode;
    public bool AacSwitch;
    public byte AacType = 1;
    public bool EqSwitch = true;
    public bool TestTone;
    public SimulatedBand[] Bands = new[] { 63, 125, 250, 500, 1000, 2000, 4000, 8000 }
        .Select(f => new SimulatedBand { Frequency = f }).ToArray();
    public bool LevelUpload;
    public bool Dhcp = true;
    public byte[] StaticIp;
    /// <summary>Commands (packet type, code) this unit has no named setting for, kept as sent.</summary>
    public Dictionary<(byte type, byte cmd), byte[]> OtherCommands = new();

    // System readings and the signal at the input.
    public int AcVoltage = 230;
    public double Temperature = 35.0;
    public int Tilt;
    public int Fan = 1200;
    public double InputLevel = -20;

    /// <summary>The last firmware image the unit received completely.</summary>
    public byte[] FirmwareImage;

    public object Lock => this;

    public SimulatedUnit(ushort id, byte deviceType, string firmware)
    {
        Id = id;
        DeviceType = deviceType;
        Firmware = firmware;
    }

    /// <summary>Output level in dB: the input through the gain, silent when muted.</summary>
    public double OutputLevel => Mute ? -100 : Math.Max(-100, InputLevel + Gain);

    private static int Be16(byte[] d) => d.Length >= 2 ? (d[0] << 8) | d[1] : d.Length == 1 ? d[0] : 0;
    private static byte[] ToBe16(int v) => new[] { (byte)(v >> 8), (byte)v };

    /// <summary>OUTPUT1 code of Load EQ's filter block: per band state, type, frequency, Q, slope, gain.</summary>
    public const byte EqBlock = 0xC0;
    private static readonly (OutputCmdType first, int length)[] EqBlockFields =
    {
        (OutputCmdType.EqBand1State, 1), (OutputCmdType.EqBand1FilterType, 1), (OutputCmdType.EqBand1Frequency, 2),
        (OutputCmdType.EqBand1Q, 2), (OutputCmdType.EqBand1Slope, 1), (OutputCmdType.EqBand1Boost, 2),
    };

    /// <summary>Applies an OUTPUT1 set command (OutputCmdType code, or the EQ block) to the state.</summary>
    public void ApplyOutput(byte code, byte[] data)
    {
        if (code == EqBlock)
        {
            for (int n = 0, at = 0; n < Bands.Length && at + 9 <= data.Length; n++)
                foreach (var (first, length) in EqBlockFields) { ApplyOutput((byte)((byte)first + n), data[at..(at + length)]); at += length; }
            return;
        }
        if (data.Length == 0) { OtherCommands[((byte)PacketType.OUTPUT1, code)] = data; return; }
        byte b = data[0];
        if (code >= (byte)OutputCmdType.EqBand1State && code <= (byte)OutputCmdType.EqBand8State)
            Bands[code - (byte)OutputCmdType.EqBand1State].Enabled = b == 0xFF;
        else if (code >= (byte)OutputCmdType.EqBand1FilterType && code <= (byte)OutputCmdType.EqBand8FilterType)
            Bands[code - (byte)OutputCmdType.EqBand1FilterType].TypeIndex = TCPDeviceCmdTypeData.ConvertFromProtocolEqType(b);
        else if (code >= (byte)OutputCmdType.EqBand1Frequency && code <= (byte)OutputCmdType.EqBand8Frequency)
            Bands[code - (byte)OutputCmdType.EqBand1Frequency].Frequency = Be16(data);
        else if (code >= (byte)OutputCmdType.EqBand1Q && code <= (byte)OutputCmdType.EqBand8Q)
            Bands[code - (byte)OutputCmdType.EqBand1Q].Q = Be16(data) / 100.0;
        else if (code >= (byte)OutputCmdType.EqBand1Slope && code <= (byte)OutputCmdType.EqBand8Slope)
            Bands[code - (byte)OutputCmdType.EqBand1Slope].Slope = b;
        else if (code >= (byte)OutputCmdType.EqBand1Boost && code <= (byte)OutputCmdType.EqBand8Boost)
            Bands[code - (byte)OutputCmdType.EqBand1Boost].Gain = Be16(data) / 10.0 - 100;
        else
        {
            switch ((OutputCmdType)code)
            {
                case OutputCmdType.Mute: Mute = b == (byte)MuteStatus.Mute; break;
                case OutputCmdType.Gain: Gain = Be16(data) / 10.0 - 100; break;
                case OutputCmdType.HpfFrequency: Hpf = Be16(data); break;
                case OutputCmdType.LpfFrequency: Lpf = Be16(data); break;
                case OutputCmdType.EqAllSwitch: EqSwitch = b == 0xFF; break;
                case OutputCmdType.EqFlatten:
                    if (b == 0xAA) foreach (var band in Bands) band.Gain = 0;
                    break;
                case OutputCmdType.DelayTime: DelaySamples = Be16(data); break;
                case OutputCmdType.Polarity: Polarity = b == 0xFF; break;
                case OutputCmdType.ModeSwitch: ModeSwitch = b == 0xFF; break;
                case OutputCmdType.Mode: Mode = b; break;
                case OutputCmdType.AacSwitch: AacSwitch = b == 0xFF; break;
                case OutputCmdType.AacType: AacType = b; break;
                default: OtherCommands[((byte)PacketType.OUTPUT1, code)] = data; break;
            }
        }
    }

    /// <summary>The read-back items [table, code, N, value] of a sync, outputs then system.</summary>
    public List<byte[]> SyncItems()
    {
        const byte output = (byte)PacketType.OUTPUT1, system = (byte)PacketType.SYSTEM;
        var items = new List<byte[]>();
        void Add(byte table, byte code, byte[] value) => items.Add(new[] { table, code, (byte)value.Length }.Concat(value).ToArray());
        Add(output, (byte)OutputCmdType.Mute, new[] { Mute ? (byte)MuteStatus.Mute : (byte)0xFF });
        Add(output, (byte)OutputCmdType.Gain, ToBe16((int)Math.Round((Gain + 100) * 10)));
        Add(output, (byte)OutputCmdType.HpfFrequency, ToBe16(Hpf));
        Add(output, (byte)OutputCmdType.LpfFrequency, ToBe16(Lpf));
        for (int n = 0; n < Bands.Length; n++)
        {
            var band = Bands[n];
            Add(output, (byte)((byte)OutputCmdType.EqBand1State + n), new[] { band.Enabled ? (byte)0xFF : (byte)0x00 });
            Add(output, (byte)((byte)OutputCmdType.EqBand1FilterType + n), TCPDeviceCmdTypeData.CreateEqBandFilterTypeData(band.TypeIndex));
            Add(output, (byte)((byte)OutputCmdType.EqBand1Frequency + n), TCPDeviceCmdTypeData.CreateEQBandFrequencyData(band.Frequency));
            Add(output, (byte)((byte)OutputCmdType.EqBand1Q + n), TCPDeviceCmdTypeData.CreateEQBandQData(band.Q));
            Add(output, (byte)((byte)OutputCmdType.EqBand1Slope + n), new[] { band.Slope });
            Add(output, (byte)((byte)OutputCmdType.EqBand1Boost + n), TCPDeviceCmdTypeData.CreateEQBandBoostData(band.Gain));
        }
        Add(output, (byte)OutputCmdType.EqAllSwitch, new[] { EqSwitch ? (byte)0xFF : (byte)0x00 });
        Add(output, (byte)OutputCmdType.DelayTime, ToBe16(DelaySamples));
        Add(output, (byte)OutputCmdType.Polarity, new[] { Polarity ? (byte)0xFF : (byte)0x00 });
        Add(output, (byte)OutputCmdType.ModeSwitch, new[] { ModeSwitch ? (byte)0xFF : (byte)0x00 });
        Add(output, (byte)OutputCmdType.Mode, new[] { Mode });
        Add(output, (byte)OutputCmdType.AacSwitch, new[] { AacSwitch ? (byte)0xFF : (byte)0x00 });
        Add(output, (byte)OutputCmdType.AacType, new[] { AacType });
        Add(system, (byte)SystemCmdType.DeviceAcVoltage, ToBe16(AcVoltage));
        Add(system, (byte)SystemCmdType.AmplifierTemperature, ToBe16((int)Math.Round((Temperature + 55) * 10)));
        Add(system, (byte)SystemCmdType.PanelPlacementAngle, new[] { (byte)(Tilt + 90) });
        Add(system, (byte)SystemCmdType.FanSpeed, ToBe16(Fan));
        return items;
    }

    /// <summary>Level upload data: groups [table, code, 2, raw hi, raw lo], raw = (dB + 100) * 10.</summary>
    public byte[] LevelData()
    {
        var data = new List<byte>();
        void Add(byte table, byte code, double db)
        {
            int raw = (int)Math.Round((db + 100) * 10);
            data.AddRange(new[] { table, code, (byte)2, (byte)(raw >> 8), (byte)raw });
        }
        Add((byte)PacketType.INPUT1, (byte)InputCmdType.SignalLevel, InputLevel);
        Add((byte)PacketType.OUTPUT1, (byte)OutputCmdType.OutputLowLevel, OutputLevel);
        Add((byte)PacketType.OUTPUT1, (byte)OutputCmdType.OutputMiddleLevel, OutputLevel);
        Add((byte)PacketType.OUTPUT1, (byte)OutputCmdType.OutputHighLevel, OutputLevel);
        return data.ToArray();
    }

    /// <summary>The 32-byte serial STATE data, in the layout the PC's state parser reads.</summary>
    public byte[] SerialState()
    {
        var d = new byte[32];
        byte Level(double db) => (byte)Math.Clamp((int)Math.Round(db) + 60, 0, 255);
        d[0] = Level(InputLevel);
        d[1] = d[2] = d[3] = Level(Math.Max(-60, OutputLevel));
        d[4] = (byte)(Tilt + 90);
        d[5] = (byte)(AcVoltage >> 8); d[6] = (byte)AcVoltage;
        int temp = (int)Math.Round((Temperature + 55) * 10);
        d[7] = (byte)(temp >> 8); d[8] = (byte)temp;
        d[9] = (byte)(Fan >> 8); d[10] = (byte)Fan;
        d[12] = (byte)(OutputLevel > -60 ? 1 : 0);
        d[13] = (byte)Math.Min(Hpf, 255);
        d[14] = (byte)Math.Min(Lpf, 255);
        d[15] = Mode;
        d[16] = AacType;
        d[17] = (byte)(Mute ? 1 : 0);
        d[18] = (byte)(Polarity ? 1 : 0);
        d[19] = (byte)(DelaySamples >> 8); d[20] = (byte)DelaySamples;
        d[21] = (byte)Math.Clamp((int)Math.Round(Gain) + 80, 0, 255);
        d[23] = (byte)(EqSwitch ? 0 : 1);
        d[24] = (byte)(ModeSwitch ? 0 : 1);
        d[25] = (byte)(AacSwitch ? 0 : 1);
        return d;
    }

    /// <summary>Two 9-byte serial band records for bands first and first + 1 (0-based).</summary>
    public byte[] SerialBands(int first)
    {
        var d = new byte[32];
        for (int k = 0; k < 2; k++)
        {
            var band = Bands[first + k];
            int q = (int)Math.Round(band.Q * 100), gain = (int)Math.Round((band.Gain + 15) * 10);
            new byte[]
            {
                band.Enabled ? (byte)0x00 : (byte)0xFF,   // the PC reads 0xFF as bypass
                (byte)DeviceCmdTypeData.ConvertToProtocolEqType(band.TypeIndex),
                (byte)(band.Frequency >> 8), (byte)band.Frequency,
                (byte)(q >> 8), (byte)q,
                band.Slope,
                (byte)(gain >> 8), (byte)gain,
            }.CopyTo(d, k * 9);
        }
        return d;
    }

    /// <summary>Applies one 9-byte serial band record (CreateEqTransData) at data[at] to band n.</summary>
    private void ApplySerialBand(int n, byte[] data, int at)
    {
        var band = Bands[n];
        band.Enabled = data[at] == 0xFF;
        band.TypeIndex = DeviceCmdTypeData.ConvertFromProtocolEqType(data[at + 1]);
        band.Frequency = (data[at + 2] << 8) | data[at + 3];
        band.Q = ((data[at + 4] << 8) | data[at + 5]) / 100.0;
        band.Slope = data[at + 6];
        band.Gain = ((data[at + 7] << 8) | data[at + 8]) / 10.0 - 15;
    }

    /// <summary>Applies a serial set command (4-byte big-endian payload, or band records); false if not a set.</summary>
    public bool ApplySerial(DeviceCmdType cmd, byte[] data)
    {
        int value = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
        if (cmd >= DeviceCmdType.EQ1 && cmd <= DeviceCmdType.EQ8) { ApplySerialBand(cmd - DeviceCmdType.EQ1, data, 0); return true; }
        switch (cmd)
        {
            case DeviceCmdType.SetEQ:   // [first band, up to three records]
                for (int k = 0; k < 3 && data[0] + k < Bands.Length; k++) ApplySerialBand(data[0] + k, data, 1 + k * 9);
                return true;
            case DeviceCmdType.EQ: EqSwitch = value == 65535; return true;
            case DeviceCmdType.FLATTEN: foreach (var band in Bands) band.Gain = 0; return true;
            case DeviceCmdType.MODESWITCH: ModeSwitch = value == 65535; return true;
            case DeviceCmdType.AACSWITCH: AacSwitch = value == 65535; return true;
            case DeviceCmdType.TEST: TestTone = value != 0; return true;
            case DeviceCmdType.MUTE: Mute = value == -65536; return true;
            case DeviceCmdType.POLARITY: Polarity = value == -65536; return true;
            case DeviceCmdType.GAIN: Gain = value - 80; return true;
            case DeviceCmdType.HPF: Hpf = value; return true;
            case DeviceCmdType.LPF: Lpf = value; return true;
            case DeviceCmdType.DELAY: DelaySamples = value & 0xFFFF; return true;
            case DeviceCmdType.MODE: Mode = (byte)value; return true;
            case DeviceCmdType.AAC: AacType = (byte)value; return true;
            default: return false;
        }
    }
}
