/*
 * Offers attached-property names after an attribute name that ends in a dot, such as `Grid.`. It
 * finds the nearest enclosing attribute and takes the owner type from the part of its simple name
 * before the first dot. It resolves the attribute's prefix to an XML namespace and asks the server
 * for that type's attached properties. Each symbol becomes a completion item. It returns null
 * whenever a step finds nothing.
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
	public class AttachedPropertyCompletionProvider : ICompletionProvider
	{
		public int Order
		{
			get { return 3; }
		}

		public async Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context)
		{
			var xmlAttribute = context.Node.AncestorNodes(true).OfType<XmlAttributeSyntax>().FirstOrDefault();
			// Only a local name that ends with the dot qualifies: "Grid." passes, but "Grid.R"
			// returns null.
			if (xmlAttribute is null || !xmlAttribute.NameNode.LocalName.EndsWith("."))
				return null;
			// An unprefixed attribute passes an empty prefix to the namespace lookup.
			var attributePrefix = xmlAttribute.GetXmlNamespace() ?? "";    // x:
			var attributeTypeSplit = xmlAttribute.GetSimpleName()?.Split(".");        // Grid.
			// "Grid." splits into ["Grid", ""], so index 0 is the owner type.
			var attributeType = attributeTypeSplit?[0];  // Grid
			var attributeNs = XmlDocument.FindNamespace(xmlAttribute, attributePrefix);
			if (attributeNs != null && attributeType != null)
			{
				var result = await context.Server.FindAttachedPropertiesAsync(new Roslyn.Messages.FindAttachedPropertiesParams { XmlNs = attributeNs, TypeName = attributeType });
				if (result.Symbols != null)
				{
					// The label falls back to "<Unknown>" when a symbol has no name, while
					// InsertText keeps the null name.
					return result.Symbols.Select(s => new CompletionItem
					{
						Label = s.Name ?? "<Unknown>",
						InsertText = s.Name,
						Kind = s.SymbolType.ToCompletionItemKind()
					}).ToArray();
				}
			}

			return null;
		}

		private string GetDocumentClassName(OpenedDocument document)
		{
			return document.Document.Root.Attributes.FirstOrDefault(a => a.Key == "x:Class").Value;
		}
	}
}
