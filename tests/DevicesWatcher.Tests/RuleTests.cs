/*
 * Calls the watcher's parsers and decision helpers in process, without starting it: Xcode version
 * and backend choice, iOS device sorting, coalescing of refresh lines, ini reading, and the adb,
 * simctl and devicectl parsers, ending with CoreDevice listening once input has closed.
 */
namespace DevicesWatcher.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("<string>17.4.0</string>", 17)]
    [InlineData("<string>27</string>", 27)]
    [InlineData("<string>+17.4</string>", null)]
    [InlineData("<integer>17</integer>", null)]
    [InlineData("", null)]
    [InlineData("<string>17.4", null)]
    public void XcodeParseVersion(string value, int? major)
    {
        // The version is read from the string after the CFBundleShortVersionString key: "17.4.0"
        // gives major 17, while a leading +, an integer element, an empty value or an unclosed
        // string give null.
        var plist = $"<plist><dict><key>CFBundleShortVersionString</key>{value}</dict></plist>";
        Assert.Equal(major, XcodeInfo.ParseVersion(plist)?.Major);
    }

    [Theory]
    [InlineData(26, null, false, false)]
    [InlineData(27, "", true, false)]
    [InlineData(null, null, false, false)]
    [InlineData(26, " CoreDevice ", true, false)]
    [InlineData(28, "legacy", false, false)]
    [InlineData(27, "xcdevice", true, true)]
    public void XcodeChooseBackend(int? major, string? requested, bool coreDevice, bool warns)
    {
        // The rows expect CoreDevice from Xcode 27 when nothing is requested, and for " CoreDevice
        // " even on 26, so the request is trimmed. An unknown major stays off it, "legacy" keeps
        // 28 off it without a warning, and "xcdevice" on 27 still gives CoreDevice, but with a
        // warning.
        Assert.Equal(coreDevice, XcodeInfo.ChooseBackend(major, requested, out var warning) == IOSBackend.CoreDevice);
        Assert.Equal(warns, warning is not null);
    }

    static XcDevice Device(string model, string os) => new("id", "p", "a", model, os, "usb", "n");

    static string Describe(XcDevice d) => string.Join('|', d.Identifier, d.Name, d.ModelName, d.OperatingSystemVersion, d.Interface, d.Platform[19..]);

    [Fact]
    public void IOSSortByModelThenVersionText()
    {
        // Versions compare as text, so "10.0" sorts before "9.0" for the same model, and "iPad"
        // comes before "iPhone 15".
        List<XcDevice> list = [Device("iPhone 15", "9.0"), Device("iPad", "17.0"), Device("iPhone 15", "10.0")];
        IOSSupport.Sort(list);
        Assert.Equal(["iPad 17.0", "iPhone 15 10.0", "iPhone 15 9.0"], list.Select(d => d.ModelName + " " + d.OperatingSystemVersion));
    }

    /// <summary>
    /// Three refresh lines, one padded with spaces and one ending in CRLF, all read before any
    /// wait, give a single signal; "other" and "refreshed" give none.
    /// </summary>
    [Theory]
    [InlineData("refresh\n refresh \r\nrefresh\n", 1)]
    [InlineData("other\nrefreshed\n", 0)]
    public async Task RefreshLinesCollapseAndEndOfInputEndsWaiting(string input, int signals)
    {
        var requests = new RefreshRequests();
        requests.Read(new StringReader(input));
        var count = 0;
        // WaitAsync returns false once the reader has ended and no signal is pending, which ends
        // the loop.
        while (await requests.WaitAsync(default))
        {
            count++;
        }
        Assert.Equal(signals, count);
    }

    [Fact]
    public void IniSplitsAtFirstEqualsWithoutTrimming()
    {
        var file = Path.Combine(ProgramTests.Temp(), "a.ini");
        // "path=/a=b" splits at its first = into path and /a=b, the line without = is skipped, and
        // " key = v" keeps its spaces in both key and value. A missing file gives an empty
        // dictionary.
        File.WriteAllText(file, "path=/a=b\nno value\n key = v\n");
        Assert.Equal(new Dictionary<string, string> { ["path"] = "/a=b", [" key "] = " v" }, SimpleIniParser.FromFile(file));
        Assert.Empty(SimpleIniParser.FromFile(file + ".none"));
    }

    [Fact]
    public void ParseAdbDevices()
    {
        // Lines before the header are skipped. The emulator takes its name from model: and the
        // type emulator; the others are of type device, named by their identifier, and their state
        // keeps every word before fields such as usb:.
        var output = """
            * daemon started successfully
            List of devices attached
            emulator-5554          device product:sdk model:sdk_phone device:emu transport_id:1
            R58M  unauthorized usb:1-1 transport_id:2
            X1 no permissions (missing udev rules?); see [http://developer.android.com/tools/device.html] usb:1-2

            """;
        Assert.Equal(
            [new("emulator-5554", "sdk_phone", "emulator", "device"), new("R58M", "R58M", "device", "unauthorized"),
             new AndroidDevice("X1", "X1", "device", "no permissions (missing udev rules?); see [http://developer.android.com/tools/device.html]")],
            AndroidSupport.ParseAdbDevices(output));
    }

    [Fact]
    public void ParseSimctlDevices()
    {
        // Only the iOS runtime's devices are kept. The runtime key gives version 17.0, the device
        // type identifier gives the model with hyphens as spaces, and B, which has no name, takes
        // its model as its name.
        var json = """
            {"devices":{"com.apple.CoreSimulator.SimRuntime.iOS-17-0":[
              {"udid":"A","name":"Mine","state":"Shutdown","isAvailable":true,"deviceTypeIdentifier":"com.apple.CoreSimulator.SimDeviceType.iPhone-15-Pro"},
              {"udid":"B","deviceTypeIdentifier":"com.apple.CoreSimulator.SimDeviceType.iPad-Air-5th-generation"}],
             "com.apple.CoreSimulator.SimRuntime.watchOS-10-0":[{"udid":"W","deviceTypeIdentifier":"com.apple.CoreSimulator.SimDeviceType.Apple-Watch-Ultra"}]}}
            """;
        Assert.Equal(["A|Mine|iPhone 15 Pro|17.0||iphonesimulator", "B|iPad Air 5th generation|iPad Air 5th generation|17.0||iphonesimulator"],
            CoreDeviceSupport.ParseSimulators(json).Select(Describe));
        Assert.Empty(CoreDeviceSupport.ParseSimulators("{}"));
    }

    [Fact]
    public void ParseDevicectlDevices()
    {
        // The identifier is the hardware udid when present, else the CoreDevice identifier, as for
        // C2. Name and model fall back to productType, wired becomes usb and localNetwork becomes
        // network, C3 of deviceType appleWatch is left out, and cpuType's name becomes
        // Architecture.
        var json = """
            {"result":{"devices":[
              {"identifier":"C1","deviceProperties":{"name":"Ann","osVersionNumber":"17.1"},"connectionProperties":{"transportType":"wired"},
               "hardwareProperties":{"udid":"U1","marketingName":"iPhone 14","productType":"iPhone14,7","cpuType":{"name":"arm64e"},"platform":"iOS","deviceType":"iPhone"}},
              {"identifier":"C2","hardwareProperties":{"productType":"iPad13,1","deviceType":"iPad"},"connectionProperties":{"transportType":"localNetwork"}},
              {"identifier":"C3","hardwareProperties":{"udid":"U3","deviceType":"appleWatch"}}]}}
            """;
        var devices = CoreDeviceSupport.ParseDevices(json);
        Assert.Equal(["U1|Ann|iPhone 14|17.1|usb|iphoneos", "C2|iPad13,1|iPad13,1||network|iphoneos"], devices.Select(Describe));
        Assert.Equal("arm64e", devices[0].Architecture);
        Assert.Empty(CoreDeviceSupport.ParseDevices("{}"));
    }

    [Fact]
    public async Task CoreDeviceWithoutXcrunWritesEmptyListAndEndsWithStdin()
    {
        var folder = ProgramTests.Temp();
        var requests = new RefreshRequests();
        // With the requests already closed, Listen writes its list once and returns 0 instead of
        // waiting for refresh lines.
        requests.Close();
        Assert.Equal(0, await CoreDeviceSupport.Listen(folder, false, requests, default));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(folder, "uno.ios.json")));
        // An already cancelled token makes Listen throw an OperationCanceledException or a
        // subclass of it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CoreDeviceSupport.Listen(folder, false, new RefreshRequests(), new CancellationToken(true)));
    }
}
