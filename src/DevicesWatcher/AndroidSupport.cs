/*
 * Lists Android emulator images from the AVD folder and devices reported by adb, and writes them
 * as one JSON array to uno.android.json in the given folder. Listen saves once, then, unless run
 * once, lists and saves again each time RefreshRequests.WaitAsync returns true. Images come first
 * and adb devices after. When the AVD folder or adb is missing, or adb fails, that source adds
 * nothing after a warning on stderr, so a valid file is still written.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using CliWrap;
using CliWrap.Buffered;
using static CliWrap.Cli;

namespace DevicesWatcher;

static class AndroidSupport
{
    /// <summary>
    /// Returns the process exit code: 0 on success, 2 when the device file cannot be written.
    /// Without --once the file is rewritten on each refresh request until stdin ends.
    /// </summary>
    public static async Task<int> Listen(string folder, bool runOnlyOnce)
    {
        // Only this first save decides the exit code, and only with --once.
        var exitCode = Save(folder, await ListAsync());
        if (runOnlyOnce)
        {
            return exitCode;
        }

        var requests = RefreshRequests.Start(Console.In);
        while (await requests.WaitAsync(CancellationToken.None))
        {
            // A failed write here is logged by Save and ignored, and the loop keeps going.
            Save(folder, await ListAsync());
        }

        return 0;
    }

    private static async Task<List<AndroidDevice>> ListAsync()
    {
        var list = ListEmulatorImages();
        list.AddRange(await ListAdbDevicesAsync());
        return list;
    }

    /// <summary>
    /// One entry per `&lt;name&gt;.ini` of the AVD folder; its `path` value is the AVD's folder,
    /// whose config.ini may give a display name.
    /// </summary>
    private static List<AndroidDevice> ListEmulatorImages()
    {
        var list = new List<AndroidDevice>();
        // ANDROID_AVD_HOME wins if non-empty, then ANDROID_USER_HOME/avd, then the user profile's
        // .android/avd.
        var avdHome = Environment.GetEnvironmentVariable("ANDROID_AVD_HOME") is { Length: > 0 } avdVariable
            ? avdVariable
            : Environment.GetEnvironmentVariable("ANDROID_USER_HOME") is { Length: > 0 } userHome
                ? Path.Combine(userHome, "avd")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android", "avd");
        if (!Directory.Exists(avdHome))
        {
            Console.Error.WriteLine($"[Warn] No Android emulator images, the folder {avdHome} does not exist");
            return list;
        }

        // Ordinal order keeps entries stable between runs; uppercase sorts first, so "Pixel_7"
        // comes before "pixel_6".
        foreach (var ini in Directory.GetFiles(avdHome, "*.ini").Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileNameWithoutExtension(ini);
            // config.ini is read only when the .ini has a path value. If either value is absent,
            // the file name is used.
            var displayName = SimpleIniParser.FromFile(ini).TryGetValue("path", out var path)
                && SimpleIniParser.FromFile(Path.Combine(path, "config.ini")).TryGetValue("avd.ini.displayname", out var value)
                ? value
                : name;
            list.Add(new AndroidDevice(name, displayName, "avd", ""));
        }

        return list;
    }

    private static async Task<List<AndroidDevice>> ListAdbDevicesAsync()
    {
        var androidHome = Environment.GetEnvironmentVariable("ANDROID_HOME");
        // Without ANDROID_HOME, the bare name is resolved through the search path.
        var adb = string.IsNullOrEmpty(androidHome) ? "adb" : Path.Combine(androidHome, "platform-tools", "adb");
        try
        {
            // With validation off, a non-zero exit returns a result instead of throwing, so the
            // check below handles it.
            var result = await Wrap(adb)
                .WithArguments("devices -l")
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();
            if (result.ExitCode != 0)
            {
                Console.Error.WriteLine($"[Warn] `{adb} devices -l` failed ({result.ExitCode}): {result.StandardError.Trim()}");
                return [];
            }

            return ParseAdbDevices(result.StandardOutput);
        }
        catch (Win32Exception)
        {
            Console.Error.WriteLine($"[Warn] No Android devices listed, {adb} was not found");
            return [];
        }
    }

    /// <summary>
    /// Reads the lines after "List of devices attached": the serial, then the state (which may
    /// hold spaces, as "no permissions (...)"), then `key:value` properties, of which model is kept.
    /// </summary>
    internal static List<AndroidDevice> ParseAdbDevices(string output)
    {
        var list = new List<AndroidDevice>();
        var listed = false;
        foreach (var line in output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!listed)
            {
                // Lines before the header, such as daemon start messages, are skipped; without the
                // header the list stays empty.
                listed = line.StartsWith("List of devices attached", StringComparison.Ordinal);
                continue;
            }

            // A null separator splits on any whitespace. For example, "ABC123 unauthorized usb:1-1
            // transport_id:2" gives state "unauthorized" and, with no model property, name
            // "ABC123".
            var fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var state = new List<string>();
            var model = fields[0];
            foreach (var field in fields.Skip(1))
            {
                // Any lowercase key followed by a colon counts as a property, so usb: and
                // transport_id: fields are dropped rather than joined into the state.
                if (Regex.IsMatch(field, "^[a-z_]+:"))
                {
                    if (field.StartsWith("model:", StringComparison.Ordinal))
                    {
                        model = field["model:".Length..];
                    }
                }
                else
                {
                    state.Add(field);
                }
            }

            // The type depends only on the serial prefix. "emulator-5554" is an emulator; every
            // other serial is a device.
            var type = fields[0].StartsWith("emulator-", StringComparison.Ordinal) ? "emulator" : "device";
            list.Add(new AndroidDevice(fields[0], model, type, string.Join(' ', state)));
        }

        return list;
    }

    /// <summary>
    /// Overwrites uno.android.json in the given folder; returns 0 on success, or 2 after logging
    /// the error.
    /// </summary>
    private static int Save(string folder, List<AndroidDevice> list)
    {
        string json = Path.Combine(folder, "uno.android.json");

        try
        {
            // File.Create truncates an existing file, so a shorter list leaves no stale bytes
            // behind.
            using var writer = File.Create(json);
            // The Web options write camelCase names: identifier, name, type, state.
            JsonSerializer.Serialize(writer, list, JsonSerializerOptions.Web);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Unable to serialize file '{json}': {e}");
            return 2;
        }

        return 0;
    }
}
