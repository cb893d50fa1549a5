/*
 * Runs NodeBridge against a real backend process, each test in a fresh temporary data directory.
 * Connected polls the bridge's State until it is a JSON object whose connected property is true,
 * so tests wait for the backend before sending commands. The tests check that a refused command
 * surfaces the backend's message, that a missing runtime fails at construction, and that disposal
 * ends the backend process.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace TELTADOR.Tests;

// One class, so these run one after another: the missing-runtime test moves the runtime away.
public class NodeBridgeTests
{
    static async Task Connected(NodeBridge bridge)
    {
        // Checks every 50 ms for at most 30 seconds; State is read on each pass because the bridge
        // updates it as the backend reports.
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; await Task.Delay(50))
            if (bridge.State.ValueKind == JsonValueKind.Object && bridge.State.GetProperty("connected").GetBoolean()) return;
        throw new TimeoutException("The backend did not connect");
    }

    static string TemporaryDirectory() => Directory.CreateTempSubdirectory("teltador-test-").FullName;

    [Fact]
    public async Task RefusedCommandSurfacesTheBackendMessage()
    {
        await using var bridge = new NodeBridge(TemporaryDirectory());
        await Connected(bridge);
        await bridge.Send("createWallet", new() { ["password"] = "the-right-password-of-length" });
        await bridge.Send("lockWallet");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            bridge.Send("unlockWallet", new() { ["password"] = "incorrect-password-at-least-sixteen" }));
        Assert.Equal("The wallet password is incorrect.", refused.Message);
        // A refused unlock must leave the wallet locked, not half-open.
        Assert.True(bridge.State.GetProperty("walletLocked").GetBoolean());
    }

    [Fact]
    public void MissingRuntimeAsksToExtractTheZip()
    {
        string runtime = Path.Combine(AppContext.BaseDirectory, "runtime", "node.exe"), moved = runtime + ".moved";
        // The finally block moves node.exe back so later tests find the runtime again.
        File.Move(runtime, moved);
        try
        {
            // The constructor itself throws, before any backend starts.
            var error = Assert.Throws<InvalidOperationException>(() => new NodeBridge(TemporaryDirectory()));
            Assert.Equal("Extract the entire ZIP file before opening TELTADOR.exe.", error.Message);
        }
        finally { File.Move(moved, runtime); }
    }

    [Fact]
    public async Task DisposeLeavesNoBackendRunning()
    {
        var bridge = new NodeBridge(TemporaryDirectory());
        await Connected(bridge);
        // A 100-character address and one thread give startMining a target, so the backend is busy
        // when disposed.
        await bridge.Send("configure", new() { ["address"] = new string('a', 100), ["threads"] = 1 });
        await bridge.Send("startMining");
        int id = bridge.ProcessId;
        await bridge.DisposeAsync();
        // GetProcessById throws ArgumentException when no process has that id, which also means
        // the backend is gone.
        try { using var old = Process.GetProcessById(id); Assert.True(old.HasExited); }
        catch (ArgumentException) { }
        // A disposed bridge refuses further commands.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.Send("stopMining"));
    }
}
