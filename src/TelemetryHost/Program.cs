/*
 * Initializes telemetry, then runs a console host whose only hosted service is the pipe server.
 * Configuration comes from the command line, and reload on change is turned off.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelemetryHost;

internal class Program
{
    static async Task Main(string[] args)
    {
        // Init runs before the host starts because the server's handlers call TelemetryClient as
        // soon as requests arrive.
        TelemetryClient.Init();
        await CreateHostBuilder(args).RunConsoleAsync();
    }

    internal static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureHostConfiguration(configHost =>
            {
                configHost.AddCommandLine(args);
                configHost.AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["hostBuilder:reloadConfigOnChange"] = "false"
                });
            })
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureLogging((_, b) => b.ClearProviders())
            .ConfigureServices((_, services) =>
            {
                services.AddHostedService<TelemetryServerHost>();
            });
}
