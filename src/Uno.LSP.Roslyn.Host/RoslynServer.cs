using System;
using System.IO;
using StreamJsonRpc;
using Uno.LSP.Roslyn.Messages;

namespace Uno.LSP.Roslyn;

/// <summary>
/// The JSON-RPC connection to the language server: answers IRoslynServer through a
/// RoslynServerTarget and sends reportEvent back.
/// </summary>
public class RoslynServer
{
	private readonly JsonRpc _rpc;
	private readonly ILanguageServer _languageServer;

	public event EventHandler? Disconnected;

	public RoslynServer(IServiceProvider services, Stream stream)
	{
		_rpc = new JsonRpc(stream);
		// Exposed through the interface, so each method answers under the name in IRoslynServer's
		// attributes.
		_rpc.AddLocalRpcTarget<IRoslynServer>(new RoslynServerTarget(this, services), null);
		_languageServer = _rpc.Attach<ILanguageServer>();
		_rpc.Disconnected += (s, e) => Disconnected?.Invoke(this, EventArgs.Empty);
		_rpc.StartListening();
	}

	public void Exit()
		=> _rpc.Dispose();

	public void ReportEvent(string eventName, object? payload)
		=> _languageServer.ReportEvent(eventName, payload!);
}
