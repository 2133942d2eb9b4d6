// Stand-in for the amplifier/DSP units, which these machines lack. It speaks the units' serial,
// UDP and TCP protocol on a loopback address and keeps each unit's state in memory.
//
// dotnet run --project stubs/DeviceSimulator -- --ip 127.0.0.1 --udp-port 8887 --pc-udp-port 8888
//     --tcp-short-port 8888 --tcp-long-port 8889 --unit 1,L208A,1.0.3 --unit 2,L110A,1.0.4 [--serial PATH]
using System.Net;
using MELVILIX.BLService;
using DeviceSimulator;

var options = new SimulatorOptions();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string value = args[i + 1];
    switch (args[i])
    {
        case "--ip": options.Address = IPAddress.Parse(value); break;
        case "--udp-port": options.UdpPort = int.Parse(value); break;
        case "--pc-udp-port": options.PcUdpPort = int.Parse(value); break;
        case "--tcp-short-port": options.TcpShortPort = int.Parse(value); break;
        case "--tcp-long-port": options.TcpLongPort = int.Parse(value); break;
        case "--serial": options.SerialPath = value; break;
        case "--unit":
            // ID,DeviceType (name or number),firmware version
            string[] parts = value.Split(',');
            byte type = byte.TryParse(parts[1], out var t) ? t : (byte)Enum.Parse<DeviceType>(parts[1]);
            options.Units.Add(new SimulatedUnit(ushort.Parse(parts[0]), type, parts[2]));
            break;
        default:
            Console.Error.WriteLine($"unknown option {args[i]}");
            return 2;
    }
}
if (options.Units.Count == 0)
    options.Units.Add(new SimulatedUnit(1, (byte)DeviceType.L208A, "1.0.0"));

using var simulator = new Simulator(options);
simulator.Start();
Console.WriteLine($"DeviceSimulator: {options.Units.Count} unit(s) on {options.Address}, UDP {options.UdpPort} -> PC {options.PcUdpPort}, "
    + $"TCP short {options.TcpShortPort}, long {options.TcpLongPort}{(options.SerialPath != null ? ", serial " + options.SerialPath : "")}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
return 0;
