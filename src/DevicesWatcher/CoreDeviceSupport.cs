using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using CliWrap;
using CliWrap.Buffered;
using static CliWrap.Cli;

namespace DevicesWatcher;

/// <summary>
/// Lists simulators with `xcrun simctl` and connected devices with `xcrun devicectl`, the tools
/// that replace xcdevice from Xcode 27 on.
/// </summary>
static class CoreDeviceSupport
{
    /// <summary>
    /// Returns Save's exit code with --once; otherwise rewrites uno.ios.json on each refresh
    /// request and returns 0 at the end of stdin. Cancellation throws OperationCanceledException.
    /// </summary>
    public static async Task<int> Listen(string folder, bool runOnlyOnce, RefreshRequests? requests, CancellationToken token)
    {
        // A command that fails leaves its part of the list as it was.
        var simulators = new List<XcDevice>();
        var connected = new List<XcDevice>();
        while (true)
        {
            simulators = await ListAsync(["simctl", "list", "devices", "available", "--json"], null, ParseSimulators, token) ?? simulators;
            var output = Path.GetTempFileName();
            try
            {
                connected = await ListAsync(["devicectl", "list", "devices", "--json-output", output], output, ParseDevices, token) ?? connected;
            }
            finally
            {
                File.Delete(output);
            }

            List<XcDevice> list = [.. simulators, .. connected];
            IOSSupport.Sort(list);
            var exitCode = IOSSupport.Save(folder, list);
            if (runOnlyOnce || requests is null)
            {
                return exitCode;
            }

            if (!await requests.WaitAsync(token))
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Runs `xcrun` with the arguments and parses its output, or the file it wrote; null, after a
    /// warning, when it cannot run, fails or gives unexpected JSON.
    /// </summary>
    private static async Task<List<XcDevice>?> ListAsync(string[] arguments, string? outputFile, Func<string, List<XcDevice>> parse, CancellationToken token)
    {
        try
        {
            var result = await Wrap("xcrun")
                .WithArguments(arguments)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync(token);
            if (result.ExitCode != 0)
            {
                Console.Error.WriteLine($"[Warn] xcrun {arguments[0]} failed ({result.ExitCode}), keeping the last list: {result.StandardError.Trim()}");
                return null;
            }

            return parse(outputFile is null ? result.StandardOutput : await File.ReadAllTextAsync(outputFile, token));
        }
        catch (Exception e) when (e is Win32Exception or IOException or JsonException or InvalidOperationException)
        {
            Console.Error.WriteLine($"[Warn] xcrun {arguments[0]} failed, keeping the last list: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reads `simctl list devices --json`: runtimes ("...SimRuntime.iOS-17-0") mapped to their
    /// devices; keeps the iPhone and iPad ones, with the OS version from the runtime and the model
    /// from the device type ("...SimDeviceType.iPhone-15-Pro" gives "iPhone 15 Pro").
    /// </summary>
    internal static List<XcDevice> ParseSimulators(string json)
    {
        var list = new List<XcDevice>();
        var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x86_64";
        if (JsonNode.Parse(json)?["devices"] is not JsonObject runtimes)
        {
            return list;
        }

        foreach (var (runtime, devices) in runtimes)
        {
            var version = runtime[(runtime.LastIndexOf('.') + 1)..];
            version = version[(version.IndexOf('-') + 1)..].Replace('-', '.');
            foreach (var device in devices?.AsArray() ?? [])
            {
                var type = (string?)device?["deviceTypeIdentifier"] ?? "";
                var model = type[(type.LastIndexOf('.') + 1)..].Replace('-', ' ');
                if (model.StartsWith("iPhone", StringComparison.Ordinal) || model.StartsWith("iPad", StringComparison.Ordinal))
                {
                    list.Add(new XcDevice((string?)device?["udid"] ?? "", "com.apple.platform.iphonesimulator", architecture, model, version, "", (string?)device?["name"] ?? model));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Reads the file of `devicectl list devices --json-output`; keeps the iPhone and iPad entries.
    /// A wired transport is "usb" and a local network one "network", as xcdevice names them.
    /// </summary>
    internal static List<XcDevice> ParseDevices(string json)
    {
        var list = new List<XcDevice>();
        foreach (var device in JsonNode.Parse(json)?["result"]?["devices"]?.AsArray() ?? [])
        {
            var hardware = device?["hardwareProperties"];
            var deviceType = (string?)hardware?["deviceType"];
            if (deviceType is not ("iPhone" or "iPad"))
            {
                continue;
            }

            var transport = (string?)device?["connectionProperties"]?["transportType"] switch
            {
                "wired" => "usb",
                "localNetwork" => "network",
                var other => other ?? "",
            };
            var model = (string?)hardware?["marketingName"] ?? (string?)hardware?["productType"] ?? deviceType;
            list.Add(new XcDevice(
                (string?)hardware?["udid"] ?? (string?)device?["identifier"] ?? "",
                "com.apple.platform.iphoneos",
                (string?)hardware?["cpuType"]?["name"] ?? "",
                model,
                (string?)device?["deviceProperties"]?["osVersionNumber"] ?? "",
                transport,
                (string?)device?["deviceProperties"]?["name"] ?? model));
        }

        return list;
    }
}
