/*
 * JSON-RPC contract with one method, "reportEvent", taking an event name and an untyped payload
 * object.
 */
using StreamJsonRpc;

namespace Uno.LSP.Roslyn.Messages
{
	public interface ILanguageServer
	{		
		[JsonRpcMethod("reportEvent")]
		void ReportEvent(string eventName, object payload);
	}
}
