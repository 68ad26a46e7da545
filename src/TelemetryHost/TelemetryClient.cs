/*
 * Wraps one shared Telemetry instance behind static methods that the pipe server calls for each
 * request. Init creates the instance. Every tracking method swallows any exception, so if Init
 * failed the field stays null and later calls do nothing.
 */
using Uno.DevTools.Telemetry;

namespace TelemetryHost;

internal static class TelemetryClient
{
    private const string InstrumentationKey = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// Null until Init succeeds; the null-conditional calls below depend on that.
    /// </summary>
    private static Telemetry? _telemetry;

    public static void Init()
    {
        try
        {
            _telemetry = new Telemetry(
                InstrumentationKey,
                "uno/vscode",
                typeof(TelemetryClient).Assembly);
        }
        catch
        {
            // Don't fail if telemetry initialization fails
        }
    }

    public static void TrackExtensionLoaded()
    {
        try
        {
            _telemetry?.TrackEvent("extension-loaded");
        }
        catch
        {
            // Don't fail if telemetry tracking fails
        }
    }

    public static void TrackExtensionUnloaded()
    {
        try
        {
            _telemetry?.TrackEvent("extension-unloaded");
            // Flush comes after the unload event so that event is included in what gets flushed.
            _telemetry?.Flush();
        }
        catch
        {
            // Don't fail if telemetry tracking fails
        }
    }

    public static void TrackUnexpectedFailure(string exceptionType, string exceptionMessage, string exceptionStackTrace, IReadOnlyDictionary<string, string>? properties = null)
    {
        try
        {
            // Copies the caller's properties so adding the three exception keys never changes
            // them. Those keys overwrite any entries with the same names that were passed in.
            var props = properties is null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(properties);

            props["Exception"] = exceptionType;
            props["Message"] = exceptionMessage;
            props["StackTrace"] = exceptionStackTrace ?? string.Empty;

            _telemetry?.TrackEvent("extension-failure", props, new Dictionary<string, double>());
        }
        catch
        {
            // Don't fail if telemetry tracking fails
        }
    }

    public static void TrackEvent(string eventName, Dictionary<string, string>? properties)
    {
        try
        {
            // Converts to the tuple array that this Telemetry overload takes. A null dictionary
            // becomes an empty array.
            var props = properties?.Select(kvp => (kvp.Key, kvp.Value)).ToArray() ?? [];
            _telemetry?.TrackEvent(eventName, props);
        }
        catch
        {
            // Don't fail if telemetry tracking fails
        }
    }
}
