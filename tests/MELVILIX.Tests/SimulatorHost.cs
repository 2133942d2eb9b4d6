/*
 * Starts the simulator in-process with two units, id 1 as an L208A with firmware "1.0.3" and id 2
 * as an L110A with "1.0.4". It listens on four free loopback ports and can also take a serial
 * path. Tests read and change unit state through Unit, which returns null for an id no unit holds,
 * and WaitUntil polls for results.
 */
using System.Net;
using System.Net.Sockets;
using DeviceSimulator;
using MELVILIX.BLService;

namespace MELVILIX.Tests;

/// <summary>Starts the device stand-in in-process on free loopback ports.</summary>
public sealed class SimulatorHost : IDisposable
{
    public const string Ip = "127.0.0.1";
    public SimulatorOptions Options { get; }
    public Simulator Simulator { get; }

    public SimulatorHost(string serialPath = null)
    {
        Options = new SimulatorOptions
        {
            UdpPort = FreeUdpPort(),
            PcUdpPort = FreeUdpPort(),
            TcpShortPort = FreeTcpPort(),
            TcpLongPort = FreeTcpPort(),
            SerialPath = serialPath,
            Units =
            {
                new SimulatedUnit(1, (byte)DeviceType.L208A, "1.0.3"),
                new SimulatedUnit(2, (byte)DeviceType.L110A, "1.0.4"),
            },
        };
        Simulator = new Simulator(Options);
        Simulator.Start();
    }

    public SimulatedUnit Unit(ushort id) => Simulator.Unit(id);

    public static int FreeTcpPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Binding port 0 lets the system pick a free port, and the listener is stopped again so
        // that the caller can bind that port.
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint).Port;
    }

    /// <summary>Polls until the condition holds or five seconds pass.</summary>
    public static async Task<bool> WaitUntil(Func<bool> condition)
    {
        // The condition is checked every 20 ms, and after five seconds one last check decides, so
        // a condition met right at the deadline still passes.
        for (var start = DateTime.UtcNow; DateTime.UtcNow - start < TimeSpan.FromSeconds(5); await Task.Delay(20))
        {
            if (condition()) return true;
        }
        return condition();
    }

    public void Dispose() => Simulator.Dispose();
}
