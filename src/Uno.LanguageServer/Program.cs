/*
 * Runs a language server that connects as a client to a named pipe and keeps running until the
 * pipe's peer disconnects. Main builds a generic host, whose configuration supplies the pipe name,
 * base path and log level. The host starts LanguageServerHost, which opens the pipe, wraps it in a
 * Server and stops the application when that server raises Disconnected. Every concrete completion
 * provider in ICompletionProvider's assembly is registered so the Server can resolve them from the
 * service provider it is given.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Uno.LSP.Completion;

namespace Uno.LanguageServer
{
    internal class Program
    {
        static async Task Main(string[] args)
        {
            await CreateHostBuilder(args).Build().RunAsync();
        }

        private static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureHostConfiguration(configHost =>
                {
                    // Sources added later win, so command-line arguments such as --pipe or
                    // --basePath override hostsettings.json, which may be absent.
                    configHost.AddJsonFile("hostsettings.json", optional: true);
                    configHost.AddCommandLine(args);
                    configHost.AddInMemoryCollection(
                        new Dictionary<string, string>
                        {
                            ["hostBuilder:reloadConfigOnChange"] = "false"
                        });
                })
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureLogging((context, b) =>
                {
                    b.ClearProviders();
                    b.AddSimpleConsole(options =>
                    {
                        options.ColorBehavior = Microsoft.Extensions.Logging.Console.LoggerColorBehavior.Disabled;
                    });

                    var logLevelValue = context.Configuration["logLevel"];
                    // A missing or unparseable logLevel keeps the default minimum level; "Debug",
                    // for example, parses to LogLevel.Debug.
                    if(Enum.TryParse<LogLevel>(logLevelValue, out var parsedLogLevel))
                    {
                        b.SetMinimumLevel(parsedLogLevel);
                    }
                })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<LanguageServerHost>();
                    AddCompletionProviders(services);
                });
        }

        private static void AddCompletionProviders(IServiceCollection services)
        {
            var completionProviderInterface = typeof(ICompletionProvider);
            // Interfaces and abstract bases fail the filter. Each remaining match is registered as
            // a singleton under the interface, so resolving IEnumerable<ICompletionProvider>
            // yields all of them.
            foreach (var t in completionProviderInterface.Assembly.GetTypes().Where(t => completionProviderInterface.IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToArray())
            {
                services.AddSingleton(completionProviderInterface, t);
            }
        }
    }

    internal class LanguageServerHost : IHostedService
    {
        private readonly IServiceProvider _services;
        private readonly ILogger<LanguageServerHost> _logger;
        private readonly IHostApplicationLifetime _applicationLifeTime;
        private readonly IConfiguration _configuration;
        private Server _server;
        private NamedPipeClientStream _pipe;

        public LanguageServerHost(IServiceProvider services,
            ILogger<LanguageServerHost> logger,
            IHostApplicationLifetime lifeTime,
            IConfiguration configuration)
        {
            _services = services;
            _logger = logger;
            _applicationLifeTime = lifeTime;
            _configuration = configuration;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            var basePath = _configuration["basePath"];
            var pipe = _configuration["pipe"];
            _pipe = new NamedPipeClientStream(
                ".",
                pipe.Replace(@"\\.\pipe\", ""),
                PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.WriteThrough);
            // Startup waits here until the server end of the pipe accepts the connection.
            await _pipe.ConnectAsync();
            // The one duplex pipe serves as both the input and the output stream.
            _server = new Server(_services, _pipe, _pipe, basePath, null);
            _server.Disconnected += (s, e) => _applicationLifeTime.StopApplication();
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // _server is still null if StartAsync never got past connecting.
            _server?.Exit();
        }
    }
}
