/*
 * Checks the telemetry host end to end. ServeAsync builds the host from Program's arguments on a
 * fresh pipe, writes JSON lines as one client and waits for the host to stop, while CaptureAsync
 * collects what the telemetry client prints. The expected lines show the uno/vscode/ prefix on
 * event names, unexpected-failure turned into extension-failure with the exception's fields added,
 * and a line that is not JSON reported without ending the host.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace TelemetryHost.Tests;

// Every test swaps Console.Error, where the telemetry stand-in writes, so all of them stay in this one
// class: xunit runs the tests of one class one at a time.
public class TelemetryHostTests
{
    /// <summary>
    /// The line printed for {"eventName":"next"}; sent last, it shows the host kept reading after
    /// the line under test.
    /// </summary>
    private const string Next = "uno/vscode/next properties={} measurements={}";

    private static async Task<string[]> CaptureAsync(Func<Task> action)
    {
        // The previous writer comes back in finally, even when the action throws;
        // TelemetryClient.Init runs inside the swap on every capture.
        var previous = Console.Error;
        var error = new StringWriter();
        Console.SetError(error);
        try
        {
            TelemetryClient.Init();
            await action();
        }
        finally
        {
            Console.SetError(previous);
        }
        // Empty entries are removed, so the trailing newline adds no empty last line.
        return error.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    // Runs the host as Program builds it, sends the lines as one client, closes, and waits for the
    // host to stop.
    private static Task<string[]> ServeAsync(params string[] lines) => CaptureAsync(async () =>
    {
        var pipeName = "th-" + Guid.NewGuid().ToString("N")[..12];
        // Not awaited here, so the host can listen while the client connects below within 10
        // seconds.
        var run = Program.CreateHostBuilder([$"--pipe={pipeName}", "--ppid=0"]).Build().RunAsync();
        using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
        {
            await client.ConnectAsync(10_000);
            // Disposed before the client, so the lines are flushed before the pipe closes.
            using var writer = new StreamWriter(client);
            foreach (var line in lines)
            {
                await writer.WriteLineAsync(line);
            }
        }
        // Throws a TimeoutException if the host has not stopped within 10 seconds.
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    });

    [Fact]
    public async Task ForwardsEachEventKindAndStopsWhenTheClientCloses()
    {
        var output = await ServeAsync(
            """{"eventName":"extension-loaded"}""",
            """{"eventName":"my-event","properties":{"a":"1"}}""",
            """{"eventName":"unexpected-failure","properties":{"p":"v"},"exception":{"exceptionType":"T","exceptionMessage":"M","exceptionStackTrace":"S"}}""",
            """{"eventName":"extension-unloaded"}""");

        Assert.Equal(
            [
                "uno/vscode/extension-loaded properties={} measurements={}",
                """uno/vscode/my-event properties={"a":"1"} measurements={}""",
                """uno/vscode/extension-failure properties={"p":"v","Exception":"T","Message":"M","StackTrace":"S"} measurements={}""",
                "uno/vscode/extension-unloaded properties={} measurements={}",
            ],
            output);
    }

    [Theory]
    [InlineData("not json", """uno/vscode/extension-failure properties={"Exception":"System.Text.Json.JsonException","Message":""")]
    [InlineData("""{"eventName":"unexpected-failure","properties":{"p":"v"}}""", null)]
    public async Task BadLineIsReportedAndFailureWithoutExceptionIsDropped(string line, string? expectedStart)
    {
        var output = await ServeAsync(line, """{"eventName":"next"}""");

        // "not json" expects two lines, the failure report and then Next; an unexpected-failure
        // without exception prints nothing, leaving only Next.
        Assert.Equal(expectedStart is null ? 1 : 2, output.Length);
        if (expectedStart is not null)
        {
            Assert.StartsWith(expectedStart, output[0]);
        }
        Assert.Equal(Next, output[^1]);
    }

    [Fact]
    public async Task UnexpectedFailureKeysOverrideCallerPropertiesWithoutChangingThem()
    {
        var caller = new Dictionary<string, string> { ["Exception"] = "mine", ["k"] = "v", ["StackTrace"] = "mine" };

        var output = await CaptureAsync(() =>
        {
            TelemetryClient.TrackUnexpectedFailure("T", "M", "S", caller);
            return Task.CompletedTask;
        });

        // Exception and StackTrace take T and S in their existing places, and Message, new to the
        // dictionary, comes last; the caller's dictionary stays as it was.
        Assert.Equal(
            ["""uno/vscode/extension-failure properties={"Exception":"T","k":"v","StackTrace":"S","Message":"M"} measurements={}"""],
            output);
        Assert.Equal(new Dictionary<string, string> { ["Exception"] = "mine", ["k"] = "v", ["StackTrace"] = "mine" }, caller);
    }
}
