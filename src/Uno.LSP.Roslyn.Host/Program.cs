/*
 * Starts a generic host whose only hosted service is RoslynServerHost, reading settings from an
 * optional JSON file and the command line and logging to an uncolored console.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Uno.LSP.Roslyn;

class Program
{
	static async Task Main(string[] args)
		=> await CreateHostBuilder(args).Build().RunAsync();

	static IHostBuilder CreateHostBuilder(string[] args) =>
		Host.CreateDefaultBuilder(args)
			.ConfigureHostConfiguration(configHost =>
			{
				configHost.AddJsonFile("hostsettings.json", optional: true);
				configHost.AddCommandLine(args);
				// Added after the command line, this entry overrides any reloadConfigOnChange
				// value given there, so configuration files are not watched for changes.
				configHost.AddInMemoryCollection(new Dictionary<string, string?>() { ["hostBuilder:reloadConfigOnChange"] = "false" });
			})
			.UseContentRoot(AppContext.BaseDirectory)
			.ConfigureLogging((context, b) =>
			{
				b.ClearProviders();
				b.AddSimpleConsole(options => options.ColorBehavior = Microsoft.Extensions.Logging.Console.LoggerColorBehavior.Disabled);
				// A missing or unrecognized logLevel value keeps the default minimum level.
				if (Enum.TryParse<LogLevel>(context.Configuration["logLevel"], out var level))
				{
					b.SetMinimumLevel(level);
				}
			})
			.ConfigureServices((hostContext, services) =>
			{
				services.AddHostedService<RoslynServerHost>();
			});
}
