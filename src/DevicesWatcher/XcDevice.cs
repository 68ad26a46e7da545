/*
 * One device entry, read case-insensitively from `xcdevice list` JSON and written to uno.ios.json
 * with camelCase property names.
 */
#pragma warning disable CS8618 // Non-nullable property


namespace DevicesWatcher;

public class XcDevice
{
    public string Identifier { get; set; }
    public string Platform { get; set; }
    public string Architecture { get; set; }
    public string ModelName { get; set; }
    public string OperatingSystemVersion { get; set; }
    public string Interface { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// As the only public constructor, it is the one System.Text.Json binds JSON properties to,
    /// matching them to its parameters by name.
    /// </summary>
    public XcDevice(string identifier, string platform, string architecture, string modelName, string operatingSystemVersion, string @interface, string name)
    {
        Identifier = identifier;
        Platform = platform;
        Architecture = architecture;
        ModelName = modelName;
        OperatingSystemVersion = operatingSystemVersion;
        Interface = @interface;
        Name = name;
    }
}
