/*
 * Serves one client over a named pipe. It reads newline-delimited JSON telemetry requests and
 * routes each one to TelemetryClient by event name. A timer checks every ten seconds that the
 * parent process still exists and stops the host if it does not. When the read loop ends, because
 * of disconnect, end of stream or cancellation, the host is stopped too.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace TelemetryHost;

internal class TelemetryServerHost : BackgroundService
{
    private readonly IConfiguration _configuration;
    private readonly IHostApplicationLifetime _lifetime;
    private NamedPipeServerStream? _pipe;
    private Timer? _watchdog;

    public TelemetryServerHost(IConfiguration configuration, IHostApplicationLifetime lifetime)
    {
        _configuration = configuration;
        _lifetime = lifetime;
    }

    private void ParentProcessWatchDog(object? state)
    {
        // State is the boxed parent id given when the timer was created. GetProcessById throws
        // ArgumentException once that process is gone, and that triggers shutdown.
        var ppid = (int)state!;
        try
        {
            if (ppid != 0)
            {
                _ = System.Diagnostics.Process.GetProcessById(ppid);
            }
        }
        catch (ArgumentException)
        {
            _lifetime.StopApplication();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var pipeName = _configuration["pipe"] ?? throw new InvalidOperationException("pipe not specified");

        var ppidRaw = _configuration["ppid"] ?? throw new InvalidOperationException("ppid not specified");
        // A ppid that fails to parse or is zero disables the watchdog, but the setting must still
        // be present.
        if (int.TryParse(ppidRaw, out var ppid) && ppid != 0)
        {
            _watchdog = new Timer(ParentProcessWatchDog, ppid, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        // With one server instance allowed and no loop around the connect call, only the first
        // client is ever served.
        _pipe = new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            transmissionMode: PipeTransmissionMode.Byte,
            PipeOptions.WriteThrough | PipeOptions.Asynchronous);

        await _pipe.WaitForConnectionAsync(stoppingToken);
        using var reader = new StreamReader(_pipe, Encoding.UTF8);

        while (!stoppingToken.IsCancellationRequested && _pipe.IsConnected)
        {
            var line = await reader.ReadLineAsync();
            if (line is null)
            {
                break;
            }

            try
            {
                // Property names match without regard to case, so eventName and EventName both
                // bind.
                var request = JsonSerializer.Deserialize<TelemetryRequest>(line, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (request is null)
                {
                    continue;
                }

                HandleTelemetryRequest(request);
            }
            catch (Exception e)
            {
                // Malformed JSON or a throwing handler is reported as a failure event, and the
                // loop keeps reading.
                TelemetryClient.TrackUnexpectedFailure(e.GetType().ToString(), e.Message, e.StackTrace);
            }
        }

        _lifetime.StopApplication();
    }

    private static void HandleTelemetryRequest(TelemetryRequest req)
    {
        // Three names get their own handling, and any other name is forwarded as a plain event
        // with its properties. An unexpected-failure request without Exception is dropped.
        switch (req.EventName)
        {
            case "extension-loaded":
                TelemetryClient.TrackExtensionLoaded();
                break;
            case "extension-unloaded":
                TelemetryClient.TrackExtensionUnloaded();
                break;
            case "unexpected-failure":
                if (req.Exception is not null)
                {
                    TelemetryClient.TrackUnexpectedFailure(
                        req.Exception.ExceptionType,
                        req.Exception.ExceptionMessage,
                        req.Exception.ExceptionStackTrace,
                        req.Properties);
                }
                break;
            default:
                TelemetryClient.TrackEvent(req.EventName, req.Properties);
                break;
        }
    }

    public override void Dispose()
    {
        _watchdog?.Dispose();
        _pipe?.Dispose();
        base.Dispose();
    }
}
