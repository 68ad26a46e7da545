// Stand-in for the product maker's telemetry package (Uno.DevTools.Telemetry), which no registry here
// serves. It sends nothing anywhere: it writes each event on one line of standard error.

using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Uno.DevTools.Telemetry;

public class Telemetry
{
    // Relaxed escaping keeps type names and stack traces readable; line breaks are still escaped.
    private static readonly JsonSerializerOptions _jsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string _eventNamePrefix;

    public Telemetry(string instrumentationKey, string eventNamePrefix, Assembly versionAssembly)
    {
        _eventNamePrefix = eventNamePrefix;
    }

    public void TrackEvent(string eventName)
        => Write(eventName, new Dictionary<string, string>(), new Dictionary<string, double>());

    public void TrackEvent(string eventName, (string key, string value)[] properties)
        => Write(eventName, properties.ToDictionary(p => p.key, p => p.value), new Dictionary<string, double>());

    public void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> measurements)
        => Write(eventName, properties, measurements);

    public void Flush() => Console.Error.Flush();

    private void Write(string eventName, IDictionary<string, string> properties, IDictionary<string, double> measurements)
        => Console.Error.WriteLine(
            $"{_eventNamePrefix}/{eventName} properties={JsonSerializer.Serialize(properties, _jsonOptions)} measurements={JsonSerializer.Serialize(measurements, _jsonOptions)}");
}
