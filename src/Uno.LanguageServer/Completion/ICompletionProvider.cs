namespace Uno.LSP.Completion;

using Microsoft.VisualStudio.LanguageServer.Protocol;

public interface ICompletionProvider
{
	/// <summary>
	/// Ranking among providers; this provider's value is 0, XBindCompletionProvider's is 1.
	/// </summary>
	int Order { get; }
	/// <summary>
	/// Null means the context does not apply to this provider.
	/// </summary>
	Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context);
}
