/*
 * Waits on a single-instance named pipe for one client, then hands the connected stream to a
 * RoslynServer; the app stops when that server disconnects.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Uno.LSP.Roslyn;
public class RoslynServerHost : IHostedService
{
	private readonly IServiceProvider _services;
	private readonly ILogger<RoslynServerHost> _logger;
	private readonly IHostApplicationLifetime _applicationLifeTime;
	private IConfiguration _configuration;
	private NamedPipeServerStream? _pipeServer;
	private RoslynServer? _server;

	public RoslynServerHost(IServiceProvider services, ILogger<RoslynServerHost> logger, IHostApplicationLifetime lifeTime, IConfiguration configuration)
	{
		_services = services;
		_logger = logger;
		_applicationLifeTime = lifeTime;
		_configuration = configuration;
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		var pipeName = _configuration["pipe"];
		_pipeServer = new NamedPipeServerStream(pipeName!, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.WriteThrough);

		// The token is not passed, so host startup stays blocked until a client connects.
		await _pipeServer.WaitForConnectionAsync();
		_server = new RoslynServer(_services, _pipeServer);
		// Ties the process lifetime to the client: once it disconnects, the whole host shuts down.
		_server.Disconnected += (s, e) => _applicationLifeTime.StopApplication();
	}

	/// <summary>
	/// Does nothing if no client ever connected, since _server is still null.
	/// </summary>
	public async Task StopAsync(CancellationToken cancellationToken)
		=> _server?.Exit();
}
