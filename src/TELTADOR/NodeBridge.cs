/*
 * Runs the bundled node as a hidden child process and talks to it in newline-delimited JSON over
 * its standard streams. Send writes a request tagged with a fresh id and waits for the result line
 * with that id. ReadOutput matches each result to its waiter and raises state, progress and
 * activity callbacks for other lines. ReadErrors forwards stderr as activity text. DisposeAsync
 * sets stopping, which silences these callbacks, then closes stdin and waits before killing the
 * process.
 */
namespace TELTADOR;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

sealed class NodeBridge : IAsyncDisposable
{
    readonly Process process;
    readonly ChildJob job;
    /// <summary>
    /// Waiters for requests still in flight, keyed by request id. An entry is removed when its
    /// result arrives, when its write fails or its wait ends, and the rest are failed together when
    /// stdout ends.
    /// </summary>
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    readonly SemaphoreSlim writer = new(1, 1);
    readonly Action<JsonElement>? progress;
    readonly Action<string>? activity;
    /// <summary>
    /// Incremented atomically so concurrent Send calls get distinct ids, starting at 1.
    /// </summary>
    int sequence;
    bool stopping;
    public JsonElement State { get; private set; }
    public event Action<JsonElement>? StateChanged;
    public event Action? Exited;
    public int ProcessId => process.Id;

    public NodeBridge(string directory, string? profile = null, Action<JsonElement>? onState = null,
        Action<JsonElement>? onProgress = null, Action<string>? onActivity = null, Action? onExit = null)
    {
        StateChanged += onState;
        progress = onProgress;
        activity = onActivity;
        Exited += onExit;
        string root = AppContext.BaseDirectory;
        string runtime = Path.Combine(root, "runtime", "node.exe");
        string bridge = Path.Combine(root, "app", "scripts", "desktop-bridge.mjs");
        if (!File.Exists(runtime) || !File.Exists(bridge)) throw new InvalidOperationException("Extract the entire ZIP file before opening TELTADOR.exe.");

        // Stdin uses UTF-8 without a byte-order mark, so the first request line begins directly
        // with its JSON.
        var info = new ProcessStartInfo(runtime)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.Combine(root, "app")
        };
        info.ArgumentList.Add(bridge);
        info.ArgumentList.Add("--profile");
        info.ArgumentList.Add(profile ?? Path.Combine(root, "app", "network.json"));
        info.ArgumentList.Add("--data-dir");
        info.ArgumentList.Add(directory);
        process = Process.Start(info) ?? throw new InvalidOperationException("The local node could not start.");
        // If the ChildJob cannot be created, the started process tree is killed and disposed
        // before the exception propagates.
        try { job = new ChildJob(process); } catch { process.Kill(true); process.Dispose(); throw; }

        _ = ReadOutput();
        _ = ReadErrors();
    }

    async Task ReadErrors()
    {
        while (await process.StandardError.ReadLineAsync() is { } line)
        {
            // Stderr lines longer than 500 characters are cut to their first 500.
            if (!stopping) activity?.Invoke(line.Length > 500 ? line[..500] : line);
        }
    }

    async Task ReadOutput()
    {
        try
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                // Each stdout line must be one JSON object with an "event" field. A line that
                // fails to parse ends the loop through the catch below.
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                string kind = root.GetProperty("event").GetString()!;
                if (kind == "state")
                {
                    // Cloned because the element must outlive the document disposed at the end of
                    // this iteration.
                    State = root.GetProperty("data").Clone();
                    StateChanged?.Invoke(State);
                }
                else if (kind == "progress") progress?.Invoke(root.GetProperty("data").Clone());
                else if (kind == "activity") activity?.Invoke(root.GetProperty("data").GetProperty("message").GetString() ?? "");
                else if (kind == "result" && root.TryGetProperty("id", out var idProperty)
                    && idProperty.TryGetInt32(out int id) && pending.TryRemove(id, out var waiter))
                {
                    // A result whose id is absent or no longer pending, such as one arriving after
                    // a timeout, is ignored.
                    if (root.GetProperty("ok").GetBoolean()) waiter.TrySetResult(root.GetProperty("data").Clone());
                    else waiter.TrySetException(new InvalidOperationException(root.GetProperty("error").GetString()));
                }
            }
        }
        catch (Exception ex)
        {
            if (!stopping) activity?.Invoke(ex.Message);
        }
        finally
        {
            foreach (var waiter in pending.Values)
                waiter.TrySetException(new InvalidOperationException("The node process stopped."));
            pending.Clear();
            // Exited fires only when the process ends without DisposeAsync having been called.
            if (!stopping) Exited?.Invoke();
        }
    }

    public async Task<JsonElement> Send(string command, Dictionary<string, object?>? fields = null)
    {
        if (stopping || process.HasExited) throw new InvalidOperationException("The local node stopped.");
        int id = Interlocked.Increment(ref sequence);
        // The caller's dictionary is reused and gets "id" and "command" added. Any "password"
        // entry is removed once the line is written.
        var request = fields ?? new Dictionary<string, object?>();
        request["id"] = id;
        request["command"] = command;
        // Asynchronous continuations keep the awaiting caller's code off the output-reading loop.
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing so an immediate reply still finds its waiter.
        pending[id] = waiter;
        // Serializes writers so concurrent requests cannot interleave their lines.
        await writer.WaitAsync();
        try
        {
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request));
            await process.StandardInput.FlushAsync();
        }
        catch { pending.TryRemove(id, out _); throw; }
        finally { writer.Release(); request.Remove("password"); }
        // Wallet opening and unlocking may wait up to 30 minutes, while other commands wait 60
        // seconds. A timeout throws TimeoutException, and the finally drops the id so a late reply
        // is discarded.
        var timeout = command is "openWallet" or "unlockWallet"
            ? TimeSpan.FromMinutes(30) : TimeSpan.FromSeconds(60);
        try { return await waiter.Task.WaitAsync(timeout); }
        finally { pending.TryRemove(id, out _); }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once. Setting stopping first suppresses error and exit
        // callbacks during shutdown.
        if (stopping) return;
        stopping = true;
        try
        {
            if (!process.HasExited)
            {
                // Closing stdin ends the node's input. If the node has not exited after 5 seconds,
                // its process tree is killed.
                process.StandardInput.Close();
                try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
                catch (TimeoutException) { process.Kill(true); await process.WaitForExitAsync(); }
            }
        }
        finally { job.Dispose(); process.Dispose(); writer.Dispose(); }
    }
}
