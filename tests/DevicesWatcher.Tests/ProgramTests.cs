/*
 * Runs the watcher as a child process and checks its exit codes, the uno.<platform>.json it writes
 * and the warnings on its stderr. Start passes the output folder first and points the Android
 * variables at it, and Run closes stdin and gathers the results. MakeAvd and FakeAdb build AVD
 * folders and an adb shell script under a temp home.
 */
using System.Diagnostics;

namespace DevicesWatcher.Tests;

// Runs the built dwatcher.dll, each run with its own environment.
public class ProgramTests
{
    /// <summary>
    /// Avds opens the array and Emulator closes it, so the full list is Avds + "," + Emulator.
    /// Pixel precedes Tablet although it is made after it, and Tablet, whose config.ini is empty,
    /// is named by its identifier.
    /// </summary>
    const string Avds = """[{"identifier":"Pixel","name":"Pixel 7","type":"avd","state":""},{"identifier":"Tablet","name":"Tablet","type":"avd","state":""}""";
    const string Emulator = """{"identifier":"emulator-5554","name":"sdk_phone","type":"emulator","state":"device"}]""";

    internal static string Temp() => Directory.CreateTempSubdirectory("dwatcher").FullName;

    // ANDROID_AVD_HOME and ANDROID_HOME default to the output folder: no AVD, no adb.
    internal static Process Start(string[] args, params (string Name, string Value)[] env)
    {
        var info = new ProcessStartInfo("dotnet", [typeof(AndroidSupport).Assembly.Location, .. args])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Removed so a value set on the machine cannot lead the watcher to real AVDs; a test that
        // needs it passes it in env.
        info.Environment.Remove("ANDROID_USER_HOME");
        info.Environment["ANDROID_AVD_HOME"] = info.Environment["ANDROID_HOME"] = args[0];
        // Applied after the defaults, so env wins: ("ANDROID_AVD_HOME", "") replaces the output
        // folder with an empty value.
        foreach (var (name, value) in env)
        {
            info.Environment[name] = value;
        }
        return Process.Start(info)!;
    }

    static (int Code, string Out, string Err) Run(Process process)
    {
        process.StandardInput.Close();
        // stdout is drained in the background while stderr is read here, so neither full pipe can
        // stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    static (int Code, string Out, string Err) Run(string[] args, params (string, string)[] env) => Run(Start(args, env));

    static void MakeAvd(string home, string name, string? displayName = null)
    {
        // name.ini points by path= to the name.avd folder; config.ini holds avd.ini.displayname
        // only when a display name is given.
        var avd = Directory.CreateDirectory(Path.Combine(home, name + ".avd")).FullName;
        File.WriteAllText(Path.Combine(home, name + ".ini"), $"avd.ini.encoding=UTF-8\npath={avd}\n");
        File.WriteAllText(Path.Combine(avd, "config.ini"), displayName is null ? "" : $"avd.ini.displayname={displayName}\n");
    }

    static string FakeAdb(string home)
    {
        var adb = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "platform-tools")).FullName, "adb");
        File.WriteAllText(adb, "#!/bin/sh\n[ \"$*\" = 'devices -l' ] && printf 'List of devices attached\\nemulator-5554 device product:sdk model:sdk_phone\\n'\n");
        if (!OperatingSystem.IsWindows())
        {
            // Gives owner read, write and execute and others read and execute, so the script can
            // run; on Windows no mode is set.
            File.SetUnixFileMode(adb, (UnixFileMode)0b111_101_101);
        }
        return home;
    }

    // "" while the file is missing or being written (.NET locks it then).
    static string Read(string folder, string platform)
    {
        try
        {
            return File.ReadAllText(Path.Combine(folder, $"uno.{platform}.json"));
        }
        catch (IOException)
        {
            return "";
        }
    }

    [Theory]
    [InlineData(1, "--help")]
    [InlineData(1)]
    [InlineData(3, "windows")]
    public void UsageExits1AndUnknownPlatformExits3(int code, params string[] args)
    {
        // The folder new does not exist yet: usage (exit 1) leaves it absent, while the unknown
        // platform windows (exit 3) creates it.
        var folder = Path.Combine(Temp(), "new");
        var (exit, output, _) = Run([folder, .. args]);
        Assert.Equal(code, exit);
        Assert.Equal(code == 1, output.StartsWith("Usage: dotnet dwatcher.dll"));
        Assert.Equal(code == 3, Directory.Exists(folder));
    }

    [Fact]
    public void IosOffMacOSWritesEmptyList()
    {
        var folder = Temp();
        Assert.Equal(0, Run([folder, "ios"]).Code);
        Assert.Equal("[]", Read(folder, "ios"));
    }

    [Theory]
    [InlineData("ANDROID_AVD_HOME", "")]
    [InlineData("ANDROID_USER_HOME", "avd")]
    [InlineData("HOME", ".android/avd")]
    public void AndroidOnceListsAvdsAndAdbDevices(string variable, string avdFolder)
    {
        var home = Temp();
        // Each row reaches the AVDs through another variable: in home, home/avd or
        // home/.android/avd. ANDROID_AVD_HOME is set empty first, so the last two rows expect an
        // empty value to count as unset.
        var avds = Directory.CreateDirectory(Path.Combine(home, avdFolder)).FullName;
        MakeAvd(avds, "Tablet");
        MakeAvd(avds, "Pixel", "Pixel 7");
        var (exit, _, error) = Run([home, "android", "--once"], ("ANDROID_AVD_HOME", ""), (variable, home), ("ANDROID_HOME", FakeAdb(home)));
        Assert.Equal(0, exit);
        Assert.Equal(Avds + "," + Emulator, Read(home, "android"));
        Assert.DoesNotContain("[Warn]", error);
    }

    [Theory]
    [InlineData(false, "[" + Emulator)]
    [InlineData(true, Avds + "]")]
    public void AndroidWarnsOfMissingAdbOrAvdFolder(bool avds, string expected)
    {
        var home = Temp();
        if (avds)
        {
            MakeAvd(home, "Tablet");
            MakeAvd(home, "Pixel", "Pixel 7");
        }
        // Each row removes one source. Without AVDs, ANDROID_AVD_HOME names the missing home/none
        // and only the adb device is written; with AVDs, ANDROID_HOME has no platform-tools and
        // only the AVDs are written.
        var (exit, _, error) = Run([home, "android", "-o"], ("ANDROID_AVD_HOME", avds ? home : home + "/none"), ("ANDROID_HOME", avds ? home : FakeAdb(home)));
        Assert.Equal(0, exit);
        Assert.Equal(expected, Read(home, "android"));
        Assert.Single(error.Split('\n'), line => line.StartsWith("[Warn]"));
    }

    [Fact]
    public async Task AndroidRefreshRewritesUntilStdinEnds()
    {
        var home = Temp();
        MakeAvd(home, "Pixel", "Pixel 7");
        using var process = Start([home, "android"]);
        async Task WaitFor(string name)
        {
            for (var wait = 0; !Read(home, "android").Contains(name); wait++)
            {
                Assert.True(wait < 100, name + " not written");
                await Task.Delay(100);
            }
        }

        await WaitFor("Pixel 7");
        MakeAvd(home, "Tablet");
        // The refresh line makes the watcher list the AVDs again, so Tablet appears; Run then
        // closes stdin and expects exit 0.
        process.StandardInput.WriteLine("refresh");
        await WaitFor("Tablet");
        Assert.Equal(0, Run(process).Code);
    }
}

public class WatchdogTests
{
    [Fact]
    public void ParentGoneExits4()
    {
        // true exits at once, so its id names a process that has already ended when the watcher
        // starts.
        using var parent = Process.Start("true")!;
        parent.WaitForExit();
        using var process = ProgramTests.Start([ProgramTests.Temp(), "android", "-p", parent.Id.ToString()]);
        Assert.True(process.WaitForExit(25_000));
        Assert.Equal(4, process.ExitCode);
    }
}
