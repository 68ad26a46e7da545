/*
 * Keeps uno.ios.json in the given folder in step with the connected iOS devices and simulators on
 * macOS, and writes the empty device list on other systems. Listen picks a backend from the Xcode
 * version and an environment override. The legacy path runs `xcdevice observe` as a long-lived
 * child, reloads the full list with `xcdevice list` on each unknown attach, removes entries on
 * detach and rewrites the file after each change. Failures on that path stop the child and hand
 * over to CoreDeviceSupport.Listen. The device list is shared under a lock with the stdin refresh
 * loop, and a process-exit hook kills the child and cancels the shared token.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CliWrap;
using CliWrap.Buffered;
using CliWrap.EventStream;
using static CliWrap.Cli;

namespace DevicesWatcher;

static class IOSSupport
{
    /// <summary>
    /// Exit code for a run ended by shutdown: 128 + 15 = 143, the shell convention for a process
    /// ended by signal 15 (SIGTERM).
    /// </summary>
    private const int SIGTERM = 0x80 | 15;
    internal const string XcodeSelectHint = "[Info] Ensure that `xcode-select -p` points to your Xcode installation directory.";

    /// <summary>
    /// Current iPhone-platform devices, sorted by model and then OS version; guarded by locking on
    /// the list itself because Serve saves it from another task while Observe replaces or edits it.
    /// </summary>
    private static readonly List<XcDevice> devices = new();
    /// <summary>
    /// Identifiers of listed devices on other platforms; the set is never cleared, so Find keeps
    /// ignoring attach and detach lines for them.
    /// </summary>
    private static readonly HashSet<string> otherDevices = new();
    private static readonly JsonSerializerOptions readOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private static readonly JsonSerializerOptions writeOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Cancelled by the process-exit hook or by Serve when stdin ends; every watching token in this
    /// class is linked to it.
    /// </summary>
    private static readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Process id of the running `script` wrapper, or 0 when there is none.
    /// </summary>
    private static int observePid;

    /// <summary>
    /// Returns the exit code of the chosen backend, or 143 when shutdown cancellation escapes it.
    /// Off macOS it writes the still-empty list and returns the result of that write, 0 or 2.
    /// </summary>
    public static async Task<int> Listen(string folder, bool runOnlyOnce)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Save(folder, devices);
        }

        // Registered before any child process starts, so that exiting the program kills the
        // observe child and cancels pending waits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            KillObserve();
            cts.Cancel();
        };

        var developerDirectory = await XcodeInfo.GetDeveloperDirectoryAsync();
        var xcodeVersion = await XcodeInfo.GetVersionAsync(developerDirectory);
        var requestedBackend = Environment.GetEnvironmentVariable(XcodeInfo.BackendVariable);
        // With no override, Xcode 26 gives the legacy backend and Xcode 27 gives CoreDevice; an
        // unrecognized override only adds a warning.
        var backend = XcodeInfo.ChooseBackend(xcodeVersion?.Major, requestedBackend, out var backendWarning);
        if (backendWarning is not null)
        {
            Console.Error.WriteLine($"[Warn] {backendWarning}");
        }

        var xcodeDescription = xcodeVersion is null ? "unknown Xcode version" : $"Xcode {xcodeVersion.Value.Version}";
        var backendName = backend == IOSBackend.CoreDevice ? "simctl and devicectl" : "xcdevice";
        // The suffix appears only when the override was accepted, because a rejected override has
        // already produced a warning.
        var requestedSuffix = backendWarning is null && !string.IsNullOrWhiteSpace(requestedBackend) ? ", set by " + XcodeInfo.BackendVariable : "";
        Console.Error.WriteLine($"[Info] Detecting iOS devices with {backendName} ({xcodeDescription}{requestedSuffix})");

        // With --once nothing reads stdin, so requests stays null and Serve returns at once.
        var requests = runOnlyOnce ? null : RefreshRequests.Start(Console.In);
        try
        {
            return backend == IOSBackend.CoreDevice
                ? await CoreDeviceSupport.Listen(folder, runOnlyOnce, requests, cts.Token)
                : await ListenWithXcdevice(folder, runOnlyOnce, requests);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellation of the shared token maps to 143; other cancellations propagate to
            // the caller.
            return SIGTERM;
        }
    }

    /// <summary>
    /// Runs the legacy backend. If Observe asks for fallback, it tears down the observer and
    /// refresh loop and continues with CoreDevice, using the same folder, once flag and refresh
    /// requests.
    /// </summary>
    private static async Task<int> ListenWithXcdevice(string folder, bool runOnlyOnce, RefreshRequests? requests)
    {
        // Separate linked sources let the observer and the refresh loop be stopped on fallback
        // without cancelling the shared token, which the CoreDevice backend still uses.
        using var observing = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        using var serving = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        Task? servingTask = null;
        // A result of null means fallback is required; otherwise it is the exit code, 2 when --once
        // could not write the file.
        var fallbackRequired = await Observe(folder, runOnlyOnce, observing.Token, () => servingTask = Serve(folder, requests, serving.Token));
        if (fallbackRequired is int exitCode)
        {
            return exitCode;
        }

        // The child is killed first so that the observe stream ends. The refresh loop is then
        // cancelled and awaited, so it has stopped before CoreDevice starts writing the same file.
        KillObserve();
        observing.Cancel();
        serving.Cancel();
        if (servingTask is not null)
        {
            await servingTask;
        }
        return await CoreDeviceSupport.Listen(folder, runOnlyOnce, requests, cts.Token);
    }

    /// <summary>
    /// Consumes the event stream of the observe child. Returns null to request fallback, the save
    /// result under --once, and 0 if the stream ends without either.
    /// </summary>
    private static async Task<int?> Observe(string folder, bool runOnlyOnce, CancellationToken token, Action startServing)
    {
        var fallback = false;
        // Validation is off, so a non-zero exit of the child arrives as an ExitedCommandEvent
        // instead of an exception.
        var enumerator = Wrap("script")
            .WithArguments("-t 0 /dev/null xcrun xcdevice observe --both")
            .WithValidation(CommandResultValidation.None)
            .ListenAsync(token)
            .GetAsyncEnumerator();

        try
        {
            while (await enumerator.MoveNextAsync())
            {
                switch (enumerator.Current)
                {
                    case StartedCommandEvent started:
                        // The pid is stored before listing, so from here on the exit hook or the
                        // fallback can kill the child.
                        observePid = started.ProcessId;

                        // Read the initial list
                        if (!await Reload("--timeout=1"))
                        {
                            // The quick listing failed; the file is still written, so the folder
                            // holds a file before switching backends.
                            SaveDevices(folder);
                            Console.Error.WriteLine("[Warn] xcdevice list failed, switching to simctl and devicectl");
                            fallback = true;
                        }
                        else
                        {
                            // The one-second listing is saved at once, then a listing without
                            // timeout replaces it. Only after that succeeds does --once return or
                            // the refresh loop start.
                            SaveDevices(folder);
                            if (!await Reload())
                            {
                                Console.Error.WriteLine("[Warn] xcdevice list failed, switching to simctl and devicectl");
                                fallback = true;
                            }
                            else
                            {
                                var exitCode = SaveDevices(folder);
                                if (runOnlyOnce)
                                {
                                    return exitCode;
                                }

                                // Starts Serve through the callback so that ListenWithXcdevice
                                // holds its task and can await it on fallback.
                                startServing();
                            }
                        }
                        break;

                    case StandardOutputCommandEvent stdOut:
                        if (stdOut.Text.StartsWith("Attach: ", StringComparison.Ordinal))
                        {
                            // Find returns -1 both for unknown ids and for ids of other platforms,
                            // so an attach of a known non-iPhone device still triggers a reload.
                            if (Find(stdOut.Text.Substring("Attach: ".Length)) != -1)
                            {
                                // Already known device (e.g. detected by `xcdevice list` at startup)
                            }
                            else if (!await Reload())
                            {
                                Console.Error.WriteLine("[Warn] xcdevice list failed after a device was attached, switching to simctl and devicectl");
                                fallback = true;
                            }
                            else
                            {
                                SaveDevices(folder);
                            }
                        }
                        else if (stdOut.Text.StartsWith("Detach: ", StringComparison.Ordinal))
                        {
                            // A detach of an unknown or other-platform id changes nothing and
                            // writes nothing.
                            var index = Find(stdOut.Text.Substring("Detach: ".Length));
                            if (index != -1)
                            {
                                // Removed under the lock so that Serve never saves a list that is
                                // being edited.
                                lock (devices)
                                {
                                    devices.RemoveAt(index);
                                }
                                SaveDevices(folder);
                            }
                        }
                        break;
                    case StandardErrorCommandEvent stdError:
                        Console.Error.WriteLine(stdError.Text);
                        break;
                    case ExitedCommandEvent exited:
                        // Cleared so that a later KillObserve skips the child that has already
                        // exited.
                        observePid = 0;
                        Console.Error.WriteLine($"[Warn] xcdevice observe exited ({exited.ExitCode}), switching to simctl and devicectl");
                        fallback = true;
                        break;
                }

                if (fallback)
                {
                    break;
                }
            }
        }
        finally
        {
            // Runs on every exit path, including the early --once return.
            await enumerator.DisposeAsync();
        }

        return fallback ? null : 0;
    }

    /// <summary>
    /// Rewrites the file for each refresh request until the token is cancelled by fallback or
    /// shutdown. When stdin ends instead, it cancels the shared token so the whole program stops.
    /// </summary>
    private static async Task Serve(string folder, RefreshRequests? requests, CancellationToken token)
    {
        if (requests is null)
        {
            return;
        }

        try
        {
            // Several "refresh" lines arriving before a wait collapse into one save, because
            // RefreshRequests keeps only a pending flag.
            while (await requests.WaitAsync(token))
            {
                SaveDevices(folder);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // stdin has been closed, shut down
        cts.Cancel();
    }

    private static void KillObserve()
    {
        // Exchange reads and clears the pid atomically, so only one of the exit hook and the
        // fallback gets a non-zero pid to kill.
        var pid = Interlocked.Exchange(ref observePid, 0);
        if (pid is 0)
        {
            return;
        }

        Process? observe = null;
        try
        {
            // GetProcessById throws when no process has this id; that case counts as already
            // exited.
            observe = Process.GetProcessById(pid);
        }
        catch
        {
            // Process already exited
        }

        if (observe is not null)
        {
            observe.Kill();
            observe.WaitForExit();
        }
    }

    /// <summary>
    /// Linear search by identifier that returns the index into devices, or -1 for unknown and
    /// other-platform ids.
    /// </summary>
    private static int Find(string identifier)
    {
        if (otherDevices.Contains(identifier))
        {
            // Ignore other device types (iPad, Apple Watch, etc.)
            return -1;
        }

        for (var i = 0; i < devices.Count; i++)
        {
            if (devices[i].Identifier == identifier)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Runs `xcrun xcdevice list` and, on success, replaces devices with its iPhone-platform
    /// entries. Returns false on a non-zero exit, empty output or unparsable JSON, and in those
    /// cases devices is left unchanged.
    /// </summary>
    private static async Task<bool> Reload(string extraArguments = "")
    {
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        var cmd = Wrap("xcrun")
            .WithArguments($"xcdevice list {extraArguments}")
            .WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdout))
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stderr))
            .WithValidation(CommandResultValidation.None);

        var result = await cmd.ExecuteAsync();
        if (result.ExitCode != 0)
        {
            if (stderr.Length > 0)
            {
                Console.Error.WriteLine(stderr.ToString());
            }
            return false;
        }

        if (stdout.Length == 0)
        {
            return false;
        }

        XcDevice[]? xcDevices;
        try
        {
            xcDevices = JsonSerializer.Deserialize<XcDevice[]>(stdout.ToString(), readOptions);
        }
        catch (JsonException e)
        {
            Console.Error.WriteLine($"[Warn] xcdevice list did not return the expected JSON: {e.Message}");
            return false;
        }

        // Cleared and refilled inside one lock so that Serve never saves a partial list; JSON null
        // leaves the list empty but still counts as success.
        lock (devices)
        {
            devices.Clear();
            if (xcDevices is not null)
            {
                foreach (var device in xcDevices)
                {
                    // Keep only iPhone/iPad simulators, and real phone/tablet devices
                    switch (device.Platform)
                    {
                        case "com.apple.platform.iphonesimulator":
                        case "com.apple.platform.iphoneos":
                            devices.Add(device);
                            break;
                        default:
                            // The HashSet ignores ids already recorded by earlier reloads.
                            otherDevices.Add(device.Identifier);
                            break;
                    }
                }

                // Sorted here so that each save writes the same devices in the same order.
                Sort(devices);
            }
        }

        stdout.Clear();
        return true;
    }

    /// <summary>
    /// Orders by ModelName and then by OperatingSystemVersion, both compared as strings; two
    /// "iPhone 15" entries with "17.2" and "17.5" keep that order.
    /// </summary>
    internal static void Sort(List<XcDevice> list)
    {
        list.Sort((a, b) =>
        {
            var diff = a.ModelName.CompareTo(b.ModelName);
            if (diff == 0)
            {
                diff = a.OperatingSystemVersion.CompareTo(b.OperatingSystemVersion);
            }
            return diff;
        });
    }

    /// <summary>
    /// Saves under the device lock so the list cannot change during serialization.
    /// </summary>
    private static int SaveDevices(string folder)
    {
        lock (devices)
        {
            return Save(folder, devices);
        }
    }

    /// <summary>
    /// Overwrites &lt;folder&gt;/uno.ios.json with the list as camelCase JSON. Returns 0, or 2
    /// after printing the error when creating or writing fails; the --once path passes that value
    /// on as the exit code.
    /// </summary>
    internal static int Save(string folder, List<XcDevice> list)
    {
        string json = Path.Combine(folder, "uno.ios.json");

        try
        {
            using var writer = File.Create(json);
            JsonSerializer.Serialize(writer, list, writeOptions);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Unable to serialize file '{json}': {e}");
            return 2;
        }

        return 0;
    }
}
