/*
 * Runs one MeshCentral agent process per support session on Windows and reports its connection
 * state through StateChanged. Start copies the agent binary and a session-specific configuration
 * into a fresh per-session folder, launches the binary inside an AgentProcessJob, and starts
 * MonitorAsync. MonitorAsync probes the agent for its node ID, then watches its named pipe.
 * Dispose, also hooked to parent process exit, cancels the monitor, kills the process tree and
 * leaves file and registry cleanup to CleanupAsync. PendingClipboardOffer holds a file offer until
 * its paths arrive or the wait is cancelled.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;

namespace ElbeLor.Core;

public sealed class NativeAgentSession : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Serializes Dispose, which can be called by the owner and by the process-exit handler.
    /// </summary>
    private readonly object _shutdownLock = new();
    private Process? _process;
    private AgentProcessJob? _job;
    private string? _directory;
    private Task? _monitor;
    private bool _disposed;
    private bool _started;
    private string? _serviceName;
    /// <summary>
    /// Kept so that Dispose can unsubscribe the same delegate from ProcessExit.
    /// </summary>
    private EventHandler? _parentExit;

    public NativeAgentSession(string code, SupportRequestDetails? request = null)
    {
        if (!SessionCode.IsValid(code)) throw new ArgumentException("Invalid support code.", nameof(code));
        Code = SessionCode.Normalize(code);
        // The code is normalized before the comparison, so the request must carry the normalized
        // form of the same code.
        if (request is not null && request.Code != Code) throw new ArgumentException("The request must belong to this Agent session.", nameof(request));
        Request = request;
    }

    public string Code { get; }
    public SupportRequestDetails? Request { get; }
    internal int ProcessId => _process?.Id ?? 0;
    public string? RuntimeDirectory => _directory;
    public event Action<AgentSessionState, string?>? StateChanged;
    public bool IsRunning => !_disposed && _process is not null && !_process.HasExited;

    public void Start(string executable, string configuration)
    {
        if (!File.Exists(executable)) throw new FileNotFoundException("فایل موتور اتصال پیدا نشد.", executable);
        if (!File.Exists(configuration)) throw new FileNotFoundException("تنظیمات موتور اتصال پیدا نشد.", configuration);
        using var stream = File.OpenRead(executable);
        Start(stream, File.ReadAllText(configuration));
    }

    public void Start(Stream executable, string configuration)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The native Agent requires Windows.");
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_process is not null) throw new InvalidOperationException("This session has already started.");
        ArgumentNullException.ThrowIfNull(executable);
        if (!executable.CanRead) throw new ArgumentException("The Agent stream must be readable.", nameof(executable));

        // One GUID names both the session folder and the service name, so concurrent sessions do
        // not share files or registry keys. CleanupAsync later deletes the key under this name.
        var id = Guid.NewGuid().ToString("N");
        _serviceName = "ElbeLor-" + id;
        var config = AgentConfiguration.ForSession(configuration, Code, _serviceName);
        _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeLor", "Sessions", id);
        var executablePath = Path.Combine(_directory, "MeshAgent.exe");
        try
        {
            Directory.CreateDirectory(_directory);
            // CreateNew fails if the file already exists, so an existing file is never
            // overwritten.
            using (var output = new FileStream(executablePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                executable.CopyTo(output);
            // The configuration is written beside the binary with the same base name and a .msh
            // extension, as UTF-8 without a byte-order mark.
            File.WriteAllText(Path.ChangeExtension(executablePath, ".msh"), config, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            _job = new AgentProcessJob();
            // Exceptions are swallowed so that a failed shutdown does not surface while the host
            // process is exiting.
            _parentExit = (_, _) => { try { Dispose(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += _parentExit;

            _process = new Process
            {
                StartInfo = CreateStartInfo(executablePath, "run")
            };
            _process.Start();
            // Tells Dispose that a launched process exists to kill and wait for.
            _started = true;
            // A process that cannot join the job is killed before the rethrow. The outer catch
            // then disposes the session.
            try { _job.Assign(_process); }
            catch
            {
                if (!_process.HasExited) _process.Kill(entireProcessTree: true);
                throw;
            }
            // Drain output only to avoid blocking if MeshAgent writes non-sensitive diagnostics.
            _process.StandardOutput.ReadToEndAsync(_stop.Token);
            _process.StandardError.ReadToEndAsync(_stop.Token);
            StateChanged?.Invoke(AgentSessionState.Connecting, null);
            _monitor = MonitorAsync(executablePath, _stop.Token);
        }
        catch
        {
            // Dispose removes whatever job, handler and folder were already set up before the
            // exception propagates.
            Dispose();
            throw;
        }
    }

    private ProcessStartInfo CreateStartInfo(string executable, string argument) => new(executable)
    {
        WorkingDirectory = _directory!,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        ArgumentList = { argument }
    };

    private async Task<string?> ReadNodeIdAsync(string executable, CancellationToken token)
    {
        // The same binary run with -nodeid acts as a short-lived probe and joins the job. An
        // assignment failure is ignored if the probe has already exited.
        using var probe = Process.Start(CreateStartInfo(executable, "-nodeid"))!;
        try { if (!probe.HasExited) _job!.Assign(probe); }
        catch (System.ComponentModel.Win32Exception) when (probe.HasExited) { }
        catch { if (!probe.HasExited) probe.Kill(entireProcessTree: true); throw; }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The probe gets three seconds. On expiry the reads and the wait throw
        // OperationCanceledException, which MonitorAsync retries because its own token is not
        // cancelled.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            var output = probe.StandardOutput.ReadToEndAsync(timeout.Token);
            var errors = probe.StandardError.ReadToEndAsync(timeout.Token);
            await probe.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            await errors.ConfigureAwait(false);
            var raw = (await output.ConfigureAwait(false)).Trim();
            // Only exactly 96 hex characters are accepted. Any other output returns null, and the
            // monitor probes again on its next pass.
            return System.Text.RegularExpressions.Regex.IsMatch(raw, "^[0-9a-fA-F]{96}$") ? raw : null;
        }
        finally
        {
            if (!probe.HasExited) probe.Kill(entireProcessTree: true);
        }
    }

    private async Task MonitorAsync(string executable, CancellationToken token)
    {
        var started = Stopwatch.StartNew();
        var timeoutReported = false;
        var connected = false;
        string? nodeId = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // An exited agent ends monitoring with Failed and a localized message that carries
                // the exit code.
                if (_process!.HasExited)
                {
                    StateChanged?.Invoke(AgentSessionState.Failed, $"Agent متوقف شد (کد {_process.ExitCode}).");
                    return;
                }
                try
                {
                    // The node ID is cached once found, so the probe runs only until it succeeds.
                    nodeId ??= await ReadNodeIdAsync(executable, token).ConfigureAwait(false);
                    if (nodeId is not null)
                    {
                        // The pipe name is the node ID plus -DAIPC. The connect waits at most one
                        // second, then throws TimeoutException, which is retried below.
                        using var pipe = new NamedPipeClientStream(".", nodeId + "-DAIPC", PipeDirection.InOut, PipeOptions.Asynchronous);
                        await pipe.ConnectAsync(1000, token).ConfigureAwait(false);
                        await AgentIpc.WatchConnectionAsync(pipe, state =>
                        {
                            connected = state;
                            // Any reported state counts as a reply from the agent, which
                            // suppresses the 45-second warning.
                            timeoutReported = true;
                            StateChanged?.Invoke(state ? AgentSessionState.Connected : AgentSessionState.Disconnected, null);
                        }, token, null, Request).ConfigureAwait(false);
                    }
                }
                catch (Exception exception) when (exception is IOException or TimeoutException || exception is OperationCanceledException && !token.IsCancellationRequested)
                {
                    // Disconnected is raised only if Connected was last reported, so repeated pipe
                    // or probe failures do not repeat it.
                    if (connected) StateChanged?.Invoke(AgentSessionState.Disconnected, null);
                    connected = false;
                }
                // Raised at most once and without stopping retries. For example, if the pipe never
                // appears, one Disconnected with a message arrives on the first pass after 45
                // seconds.
                if (!timeoutReported && started.Elapsed > TimeSpan.FromSeconds(45))
                {
                    timeoutReported = true;
                    StateChanged?.Invoke(AgentSessionState.Disconnected, "تأیید اتصال Agent دریافت نشد. دسترسی سرور و تنظیمات گروه Agent را بررسی کنید؛ تلاش برای اتصال ادامه دارد.");
                }
                // Each pass waits one second, so probing and pipe attempts repeat roughly once per
                // second plus their own timeouts.
                await Task.Delay(1000, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Local shutdown in progress; Dispose stops the whole Agent process tree.
        }
        catch (Exception exception)
        {
            // Any other exception ends monitoring and is reported as Failed with its message.
            StateChanged?.Invoke(AgentSessionState.Failed, exception.Message);
        }
    }

    public void Dispose()
    {
        lock (_shutdownLock)
        {
            // Once _disposed is set, later calls return immediately.
            if (_disposed) return;
            // Cancelling first stops the monitor loop and the output reads before the process they
            // use is killed.
            _stop.Cancel();
            _job?.Dispose();
            if (_started && _process is not null)
            {
                try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) when (_process.HasExited) { }
                catch (System.ComponentModel.Win32Exception) when (_process.HasExited) { }
                // Waits up to five seconds for the process to stop, otherwise throws a localized
                // error.
                if (!_process.WaitForExit(5000)) throw new InvalidOperationException("توقف Agent تأیید نشد.");
            }
            _disposed = true;
            if (_parentExit is not null) AppDomain.CurrentDomain.ProcessExit -= _parentExit;
            // CleanupAsync waits for the monitor, so it runs in the background instead of blocking
            // inside the lock.
            _ = CleanupAsync();
        }
    }

    private async Task CleanupAsync()
    {
        try
        {
            // Awaiting the monitor first means it no longer uses _process or _stop when they are
            // disposed.
            if (_monitor is not null) await _monitor.ConfigureAwait(false);
        }
        finally
        {
            _process?.Dispose();
            _stop.Dispose();
            try
            {
                var sessions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeLor", "Sessions");
                // Deletes the folder only if its parent is exactly the Sessions folder and it is
                // not a reparse point, so the recursive delete cannot follow a link elsewhere.
                if (_directory is not null &&
                    string.Equals(Path.GetDirectoryName(_directory), sessions, StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(_directory) &&
                    (File.GetAttributes(_directory) & FileAttributes.ReparsePoint) == 0)
                    Directory.Delete(_directory, recursive: true);
                // Removes the per-session registry key named after _serviceName. A missing key is
                // not an error.
                if (OperatingSystem.IsWindows() && _serviceName is not null)
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\Open Source\\" + _serviceName, throwOnMissingSubKey: false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

/// <summary>
/// Holds one validated clipboard file offer until Complete supplies local paths or the offer is
/// cancelled.
/// </summary>
public sealed class PendingClipboardOffer
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the RequestAsync continuation off the thread that calls
    /// Complete.
    /// </summary>
    private readonly TaskCompletionSource<string[]> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _requested;

    public PendingClipboardOffer(string id, ClipboardFile[] files)
    {
        if (!ScreenClipboardRules.IsId(id)) throw new InvalidDataException();
        ScreenClipboardRules.ValidateFiles(files);
        Id = id;
        // Copies the array so that later changes to the caller's array do not reach Files.
        Files = [.. files];
    }

    public string Id { get; }
    public uint Sequence { get; set; }
    public ClipboardFile[] Files { get; }
    /// <summary>
    /// True only after RequestAsync has been called and before the offer is completed or cancelled.
    /// </summary>
    public bool Requested => Volatile.Read(in _requested) != 0 && !_ready.Task.IsCompleted;

    public async Task<string[]> RequestAsync(CancellationToken token)
    {
        Interlocked.Exchange(ref _requested, 1);
        // Waits at most five minutes. A timeout, a token cancellation or any fault cancels the
        // offer, so later Complete calls have no effect.
        try { return await _ready.Task.WaitAsync(TimeSpan.FromMinutes(5), token).ConfigureAwait(false); }
        catch { _ready.TrySetCanceled(); throw; }
    }

    /// <summary>
    /// Only the first Complete or Cancel takes effect; later calls are ignored.
    /// </summary>
    public void Complete(string[] paths) => _ready.TrySetResult(paths);
    public void Cancel() => _ready.TrySetCanceled();
}

public sealed record ClipboardFile(string Name, string Path, long Size);
