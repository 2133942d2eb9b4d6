/*
 * Each test opens the listener only when it needs one, so a link can be left to fail, be dropped
 * or be picked up again. Accepts disposes every client it takes at once, and that is how the
 * device side closes the link. Params keeps the retry interval short and the number of attempts
 * small, so each reconnect cycle ends within the test timeouts.
 */
using System.Net;
using System.Net.Sockets;
using MELVILIX.DIComm;

namespace MELVILIX.Tests;

/// <summary>The long connection's loss and reconnect rules, against a plain loopback listener.</summary>
public class LongConnectionRecoveryTests : IDisposable
{
    private readonly int _port = SimulatorHost.FreeTcpPort();
    private readonly TCPLongCommunication _link = new();
    /// <summary>
    /// This stays null until Listen runs, so in tests that never listen every connect attempt to
    /// the port fails.
    /// </summary>
    private TcpListener _listener;

    public void Dispose()
    {
        _link.Dispose();
        _listener?.Stop();
    }

    private TCPLongCommParams Params(int attempts) => new(SimulatorHost.Ip, _port) { MaxReconnectAttempts = attempts, ReconnectInterval = 1 };

    private TcpListener Listen()
    {
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start();
        return _listener;
    }

    private static async Task<bool> Accepts(TcpListener listener, int ms)
    {
        using var timeout = new CancellationTokenSource(ms);
        try { (await listener.AcceptTcpClientAsync(timeout.Token)).Dispose(); return true; }
        catch (OperationCanceledException) { return false; }
    }

    [Fact]
    public async Task DeviceClosingTheLinkIsReconnected()
    {
        var listener = Listen();
        Assert.True(await _link.ConnectAsync(Params(3)));
        Assert.True(await Accepts(listener, 2000));   // accepted, then closed by the device

        // A second accept within five seconds shows that the link came back on its own after the
        // drop.
        Assert.True(await Accepts(listener, 5000));
        Assert.True(await SimulatorHost.WaitUntil(() => _link.IsConnected));
    }

    [Fact]
    public async Task ACycleAfterAFailedCycleStillTries()
    {
        var cycleEnded = new TaskCompletionSource();
        _link.StatusChanged += (_, e) => { if (e.Status == CommStatus.Disconnected) cycleEnded.TrySetResult(); };
        Assert.False(await _link.ConnectAsync(Params(2)));
        await cycleEnded.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(200);   // the event is raised just before the cycle lets go

        // This call has to start a new cycle even though the one before it failed, and the
        // listener opened afterwards proves it by getting a connection.
        Assert.False(await _link.ConnectAsync(Params(2)));
        Assert.True(await Accepts(Listen(), 5000));
    }

    [Fact]
    public async Task DisconnectEndsAWaitingCycle()
    {
        Assert.False(await _link.ConnectAsync(Params(3)));
        Assert.True(await SimulatorHost.WaitUntil(() => _link.Status == CommStatus.Reconnecting));
        await _link.DisconnectAsync();

        // After DisconnectAsync, no pending retry may reach the new listener within three seconds.
        Assert.False(await Accepts(Listen(), 3000));
    }

    [Fact]
    public async Task ManagerDisposeReturnsOnABlockedUiThread()
    {
        Listen();
        var manager = new TCPLongManager();
        Assert.True(await manager.AddDeviceAsync(1, SimulatorHost.Ip, _port));
        var ui = new Thread(() =>
        {
            // Post drops every callback, so Dispose returns only if it never waits on work that
            // resumes on the captured context, and Join(5000) catches a hang.
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            manager.Dispose();
        }) { IsBackground = true };
        ui.Start();

        Assert.True(ui.Join(5000));
    }

    /// <summary>The context of a UI thread that is blocked in a call: work posted to it never runs.</summary>
    private sealed class BlockedContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) { }
    }
}
