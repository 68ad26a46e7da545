/*
 * Suggests attribute names for the enclosing element. It acts only on trivia, punctuation, or a
 * name token that does not name a tag. It finds the element, resolves its namespace and type, and
 * rejects cursors at its start, outside its span, or right after its name prefix. It then queries
 * members that start with the typed text. Each item inserts `Name=""` and commits on `=` or a
 * quote.
 */
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using System;
using System.Linq;
using System.Threading.Tasks;
using Uno.LanguageServer;
using Uno.LSP.Extensions;
using Uno.LSP.Text;

namespace Uno.LSP.Completion
{
	public class TypePropertyCompletionProvider : ICompletionProvider
	{
		public int Order
		{
			get { return 4; }
		}

		public async Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context)
		{
			if (!(context.Node is SyntaxTrivia) && !(context.Node is PunctuationSyntax) && !(context.Node is XmlNameTokenSyntax))
				return null;

			if (context.Node is XmlNameTokenSyntax)
			{
				// Not when naming a tag
				var node = context.Node.Parent.Parent;
				// A name token whose grandparent is a tag is the tag's own name, which
				// TagCompletionProvider covers.
				if (node is XmlElementStartTagSyntax
					|| node is XmlEmptyElementSyntax
					|| node is XmlElementSyntax)
				{
					return null;
				}
			}

			var xmlNodeSyntax = context.Node
				.Ancestors()
				.FirstOrDefault(a => a is XmlElementStartTagSyntax || a is XmlEmptyElementSyntax || a is XmlElementSyntax) as XmlNodeSyntax;
			if (xmlNodeSyntax == null)
				return null;

			var nodeDetails = XmlDocument.FindNodeDetails(xmlNodeSyntax);
			if (nodeDetails == null)
				return null;

			// Nothing to suggest at the beginning of the node, outside of it, or right after its name

			if (xmlNodeSyntax.Start == context.Position
				|| (!xmlNodeSyntax.Span.Contains(context.Position) || (xmlNodeSyntax.SpanStart + nodeDetails.Value.NamePrefix.Length) == context.Position))
			{
				return null;
			}

			// On trivia or punctuation nothing has been typed yet, so an empty prefix asks for all
			// members.
			string currentName = (context.Node as XmlNameTokenSyntax)?.Name ?? "";
			var result = await context.Server.FindTypeMemberNameStartingWithAsync(new Roslyn.Messages.FindTypeMemberNameStartingWithParams
			{
				XmlNs = nodeDetails.Value.XmlNs,
				TypeName = nodeDetails.Value.Name,
				PropertyName = currentName
			});
			return result.Symbols?.Select(s => 
			{
				var ci = new CompletionItem();
				ci.Label = s.Name ?? "<Unknown>";
				// For a symbol named "Width" this inserts `Width=""`.
				ci.InsertText = $"{s.Name}=\"\"";
				ci.Kind = s.SymbolType.ToCompletionItemKind();
				// Typing `=` or a quote accepts the selected item.
				ci.CommitCharacters = new string[] { "=", "\"" };
				return ci;
			}).ToArray();
		}
	}
}
