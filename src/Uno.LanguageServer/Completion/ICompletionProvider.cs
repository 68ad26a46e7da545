namespace Uno.LSP.Completion;

using Microsoft.VisualStudio.LanguageServer.Protocol;

public interface ICompletionProvider
{
	/// <summary>
	/// Ranking among providers: they are asked in ascending order, XmlnsCompletionProvider (0) first.
	/// </summary>
	int Order { get; }
	/// <summary>
	/// Null means the context does not apply to this provider.
	/// </summary>
	Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context);
}
