/*
 * Completes property-element tags such as `<Grid.`. It walks up to the nearest start tag, empty
 * element or element, and requires that node's name to end with a dot. It strips the dot to get
 * the owner type and asks the server for that type's members with an empty name prefix. Only
 * symbols whose type is "Property" are kept.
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
	public class TypeMemberElementCompletionProvider : ICompletionProvider
	{
		public int Order
		{
			get { return 5; }
		}

		public async Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context)
		{
			if (context.Node == null)
				return null;

			var xmlNodeSyntax = context.Node
				.Ancestors()
				.FirstOrDefault(a => a is XmlElementStartTagSyntax || a is XmlEmptyElementSyntax || a is XmlElementSyntax) as XmlNodeSyntax;
			if (xmlNodeSyntax == null)
				return null;

			// `<Grid.` continues, while `<Grid` returns null.
			if (!((INamedXmlNode)xmlNodeSyntax).Name.EndsWith("."))
				return null;

			var nodeDetails = XmlDocument.FindNodeDetails(xmlNodeSyntax);
			if (nodeDetails == null)
				return null;

			// The name without its prefix: the prefix only chose XmlNs.
			string tagName = nodeDetails.Value.Name!;
			var result = await context.Server.FindTypeMemberNameStartingWithAsync(new Roslyn.Messages.FindTypeMemberNameStartingWithParams
			{
				XmlNs = nodeDetails.Value.XmlNs,
				TypeName = tagName.Substring(0, tagName.Length - 1),
				PropertyName = ""
			});
			// A null symbol array yields null instead of an empty array.
			return result.Symbols?.Where(s => s.SymbolType == "Property").Select(s => new CompletionItem
			{
				Label = s.Name ?? "<Unknown>",
				InsertText = s.Name,
				Kind = s.SymbolType.ToCompletionItemKind()
			}).ToArray();
		}
	}
}
