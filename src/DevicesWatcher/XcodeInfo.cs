/*
 * Finds the active developer directory with `xcode-select -p`, reads the Xcode version from the
 * version.plist next to it, and chooses between the legacy xcdevice backend and the CoreDevice
 * backend. A missing tool, an unreadable file or unexpected content gives null instead of an
 * exception. A null version makes ChooseBackend pick legacy unless an override is set.
 */
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using CliWrap;
using CliWrap.Buffered;
using static CliWrap.Cli;

namespace DevicesWatcher;

internal enum IOSBackend
{
    Legacy,
    CoreDevice,
}

internal static class XcodeInfo
{
    public const string BackendVariable = "UNO_DWATCHER_IOS_BACKEND";

    /// <summary>
    /// Xcode major version from which CoreDevice is chosen automatically.
    /// </summary>
    private const int FirstCoreDeviceVersion = 27;

    public static async Task<string?> GetDeveloperDirectoryAsync()
    {
        try
        {
            var result = await Wrap("xcode-select")
                .WithArguments("-p")
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();
            var path = result.StandardOutput.Trim();
            // Null for a non-zero exit or empty output; Trim drops the trailing newline.
            return result.ExitCode is 0 && path.Length > 0 ? path : null;
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    // `xcode-select -p` points at <Xcode>/Contents/Developer (or CommandLineTools),
    // its sibling version.plist holds e.g. "17.4", or "17.4.0".
    public static async Task<(string Version, int Major)?> GetVersionAsync(string? developerDirectory)
    {
        if (developerDirectory is null)
        {
            return null;
        }

        try
        {
            return ParseVersion(await File.ReadAllTextAsync(Path.Combine(developerDirectory, "..", "version.plist")));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static (string Version, int Major)? ParseVersion(string plist)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(plist);
        }
        catch (XmlException)
        {
            return null;
        }

        // Takes the element directly after the CFBundleShortVersionString key inside the root
        // dict, since plist keys and their values are sibling elements.
        var value = document.Root?.Element("dict")
            ?.Elements("key").FirstOrDefault(k => k.Value == "CFBundleShortVersionString")
            ?.ElementsAfterSelf().FirstOrDefault();
        if (value is null || value.Name.LocalName != "string")
        {
            return null;
        }

        var version = value.Value.Trim();
        var dot = version.IndexOf('.');
        // The major version is the part before the first dot: "17.4" gives 17 and "26" gives 26.
        // NumberStyles.None rejects signs, so "-1.0" returns null.
        return int.TryParse(dot < 0 ? version : version[..dot], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            ? (version, major)
            : null;
    }

    // Selects the backend used for the automatic detection of devices, from both,
    // the Xcode version and an optional override (i.e. the one from the environment).
    // An unrecognized requested value yields a warning and the automatic choice.
    internal static IOSBackend ChooseBackend(int? xcodeMajor, string? requested, out string? warning)
    {
        warning = null;
        // Matching ignores case and surrounding spaces, so " CoreDevice " selects CoreDevice; a
        // null or blank value means no override.
        var normalized = requested?.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case null or "":
                break;
            case "legacy":
                return IOSBackend.Legacy;
            case "coredevice":
                return IOSBackend.CoreDevice;
            default:
                warning = $"Ignoring {BackendVariable}={requested}, expected `legacy` or `coredevice`";
                break;
        }

        // A null major compares as false, so an unknown Xcode gets Legacy; 26 gives Legacy and 27
        // gives CoreDevice.
        return xcodeMajor >= FirstCoreDeviceVersion ? IOSBackend.CoreDevice : IOSBackend.Legacy;
    }
}
