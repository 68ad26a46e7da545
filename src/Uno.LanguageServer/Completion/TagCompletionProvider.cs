/*
 * Suggests type names for element tags. TryGetCompletionItemsAsync tries three cursor placements
 * in turn: inside an enclosing start tag, on a tag's name token, or on a start tag itself. Each
 * placement hands its node to FindTypeCompletionForStartTagAsync, and the first non-null result is
 * returned. That helper checks that the cursor lies inside the node and resolves the element's
 * namespace and name. It then asks the server for type names starting with that name.
 */
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using System;
using System.Linq;
using System.Threading.Tasks;
using Uno.LSP.Extensions;
using Uno.LSP.Text;

namespace Uno.LSP.Completion
{
	public class TagCompletionProvider : ICompletionProvider
	{
		public int Order
		{
			get { return 5; }
		}

		public async Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context)
		{
			if (context.Node is SyntaxTrivia || context.Node != null) // We're inside some tags
			{
				var startTag = context.Node.AncestorNodes(true).OfType<XmlElementStartTagSyntax>().FirstOrDefault();
				// A cursor exactly at the tag's Start gets no type list from this branch.
				if (startTag != null && context.Position != startTag.Start) // unless we're at the beginning of the tag
				{
					var typeCompletions = await FindTypeCompletionForStartTagAsync(startTag, context);
					if (typeCompletions != null)
						return typeCompletions;
				}
			}

			if (context.Node is XmlNameTokenSyntax) // Some sort of tag
			{
				// Checking the token's grandparent limits this branch to names of start tags and
				// empty elements, not names that belong to attributes.
				if (context.Node.Parent.Parent is XmlNodeSyntax xmlNodeSyntax
					&& (xmlNodeSyntax is XmlElementStartTagSyntax || xmlNodeSyntax is XmlEmptyElementSyntax))
				{
					var typeCompletions = await FindTypeCompletionForStartTagAsync(xmlNodeSyntax, context);
					if (typeCompletions != null)
						return typeCompletions;
				}
			}
			else 
			{
				if (context.Node is XmlElementStartTagSyntax xmlNodeSyntax)
				{
					var typeCompletions = await FindTypeCompletionForStartTagAsync(xmlNodeSyntax, context);
					if (typeCompletions != null)
						return typeCompletions;
				}
			}

			return null;
		}

		private async Task<CompletionItem[]?> FindTypeCompletionForStartTagAsync(XmlNodeSyntax nodeSyntax, TextCompletionContext context)
		{
			// Bail out if the name ends with a dot
			if (nodeSyntax is INamedXmlNode namedXmlNode && namedXmlNode.Name.EndsWith("."))
				return null;

			if (nodeSyntax.Span.Contains(context.Position))
			{
				// An empty element is taken as is; otherwise the node's parent is used, which for
				// a start tag is the element that owns it.
				var element = nodeSyntax as IXmlElement
					?? nodeSyntax.Parent as IXmlElement;
				if(element != null)
				{
					var nodeDetails = XmlDocument.FindNodeDetails(nodeSyntax);
					if(nodeDetails != null)
					{
						// Find the matching type names
						var result = await context.Server.FindTypeNameStartingWithAsync(new Roslyn.Messages.FindTypeNameStartingWithParams 
						{ 
							XmlNs = nodeDetails.Value.XmlNs, 
							Name = element is XmlElementSyntax elementSyntax ? elementSyntax.NameNode.LocalName : nodeDetails.Value.Name
						});
						// Both a null and an empty symbol array fall through to null, so the
						// caller tries the next placement.
						if(result.Symbols?.Length > 0)
						{
							return result.Symbols.Select(s => new CompletionItem
							{
								Label = s.Name ?? "<Unknown>",
								InsertText = s.Name,
								Kind = s.SymbolType.ToCompletionItemKind()
							}).ToArray();
						}
					}
				}
			}
			return null;
		}
	}
}
