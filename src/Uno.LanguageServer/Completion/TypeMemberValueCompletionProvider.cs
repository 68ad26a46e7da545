/*
 * Completes attribute values. CanHandle requires the cursor to be inside an attribute that is not
 * a namespace declaration and not on a name token. The provider then collects the attribute's
 * local name, the root's x:Class value and the enclosing element's namespace and type name. It
 * sends all of these to the server, which returns candidate values for that property.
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
	internal class TypeMemberValueCompletionProvider : ICompletionProvider
	{
		public int Order
		{
			get { return 2; }
		}

		public async Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context)
		{
			if (!CanHandle(context.Node, context.Position))
				return null;

			// First() always finds an attribute here, because CanHandle found one on the same
			// ancestor walk.
			var xmlAttribute = context.Node!.AncestorNodes(true).OfType<XmlAttributeSyntax>().First();
			string attributeName = xmlAttribute.NameNode.LocalName ?? "";

			// The key must be the literal "x:Class", so a root that maps that namespace to a
			// different prefix does not match.
			string documentClassName = GetDocumentClassName(context.OpenedDocument);

			var tag = context.Node.AncestorNodes(true).OfType<IXmlElementSyntax>().FirstOrDefault();
			if (tag != null)
			{
				// Need namespace and tagname
				var nodeDetails = tag is XmlNodeSyntax tagNode ? XmlDocument.FindNodeDetails(tagNode) : null;
				if (nodeDetails != null)
				{
					var result = await context.Server.FindTypeMemberValuesAsync(new Roslyn.Messages.FindTypeMemberValuesParams
					{
						XmlNs = nodeDetails.Value.XmlNs,
						TypeName = nodeDetails.Value.Name,
						PropertyName = attributeName,
						DocumentClassName = documentClassName
					});
					if (result.Symbols != null)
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

			return null;
		}

		private bool CanHandle(SyntaxNode? node, int position)
		{
			var xmlAttribute = node?.AncestorNodes(true).OfType<XmlAttributeSyntax>().FirstOrDefault();
			return xmlAttribute != null
					&& !XmlDocument.IsAttributeNamespaceDeclaration(xmlAttribute)
					&& !(node is XmlNameTokenSyntax)
					&& xmlAttribute.Span.Contains(position);
		}

		private string GetDocumentClassName(OpenedDocument document)
		{
			return document.Document.Root.Attributes.FirstOrDefault(a => a.Key == "x:Class").Value;
		}
	}
}
