/*
 * JSON-RPC contract whose methods StreamJsonRpc binds to the wire names given in the JsonRpcMethod
 * attributes. Each lookup method takes one params object and returns a task of its matching result
 * type, so a "findXBind" call with FindXBindParams resolves to a FindXBindResult. Initialize and
 * exit are declared alongside the lookup queries.
 */
using System.Threading.Tasks;
using StreamJsonRpc;

namespace Uno.LSP.Roslyn.Messages
{
	public interface IRoslynServer
	{
		[JsonRpcMethod("initialize")]
		Task<InitializeReturn> InitializeAsync(InitializeParams initializeParams);

		/// <summary>
		/// Declared void, unlike the other members here, so callers get no task to await.
		/// </summary>
		[JsonRpcMethod("exit")]
		void Exit();

		[JsonRpcMethod("findTypeNameStartingWith")]
		Task<FindTypeNameStartingWithResult> FindTypeNameStartingWithAsync(FindTypeNameStartingWithParams p);

		[JsonRpcMethod("findNamespacesStartingWith")]
		Task<FindNamespacesStartingWithResult> FindNamespacesStartingWithAsync(FindNamespacesStartingWithParams p);

		[JsonRpcMethod("findTypeMemberNameStartingWith")]
		Task<FindTypeMemberNameStartingWithResult> FindTypeMemberNameStartingWithAsync(FindTypeMemberNameStartingWithParams p);

		[JsonRpcMethod("findTypeMemberValues")]
		Task<FindTypeMemberValuesResult> FindTypeMemberValuesAsync(FindTypeMemberValuesParams p);

		[JsonRpcMethod("findXBind")]
		Task<FindXBindResult> FindXBindAsync(FindXBindParams p);

		[JsonRpcMethod("findAttachedProperties")]
		Task<FindAttachedPropertiesResult> FindAttachedPropertiesAsync(FindAttachedPropertiesParams p);
	}
}
