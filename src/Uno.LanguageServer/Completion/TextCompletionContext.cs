using Microsoft.Language.Xml;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using System;
using Uno.LanguageServer;
using Uno.LSP.Roslyn.Messages;

namespace Uno.LSP.Completion
{
	/// <summary>
	/// Resolves the cursor in the opened document to a syntax node and an absolute position, which
	/// is what every provider reads.
	/// </summary>
	public class TextCompletionContext
	{
		public TextCompletionContext(CompletionParams completionParams, OpenedDocument openedDocument, IRoslynServer server)
		{
			CompletionParams = completionParams ?? throw new ArgumentNullException(nameof(completionParams));
			OpenedDocument = openedDocument ?? throw new ArgumentNullException(nameof(openedDocument));
			Server = server ?? throw new ArgumentNullException(nameof(server));

			var (node, position) = OpenedDocument.FindNode(CompletionParams.Position.Line, CompletionParams.Position.Character);
			Node = node;
			Position = position;

			// On a text literal the node of the character before the cursor is used instead, so
			// typing at the end of a word resolves to the word rather than whatever follows it; at
			// column 0 there is nothing before it to use. Position stays the cursor's.
			if (Node?.Kind == SyntaxKind.XmlTextLiteralToken && CompletionParams.Position.Character > 0)
			{
				(node, _) = OpenedDocument.FindNode(CompletionParams.Position.Line, CompletionParams.Position.Character - 1);
				Node = node;
			}
		}

		public CompletionParams CompletionParams { get; }

		public OpenedDocument OpenedDocument { get; }
		public IRoslynServer Server { get; }

		public SyntaxNode? Node { get; }
		public int Position { get; }

	}
}
