/*
 * Offers completions inside {x:Bind ...} values of XAML attributes. The entry point first checks
 * that the caret sits in an attribute that is not a namespace declaration and whose value starts
 * with the prefix. It then looks at the text before the caret. After Mode= it returns the fixed
 * binding modes. After Path= or a space it gathers the element, the nearest x:DataType and the
 * page's x:Class, and asks the server for bindable symbols. Other positions return an empty array
 * or null.
 */
namespace Uno.LSP.Completion;

using System.Linq;
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using Uno.LanguageServer;
using Uno.LSP.Extensions;
using Uno.LSP.Text;
using Uno.LSP.Roslyn.Messages;

public class XBindCompletionProvider : ICompletionProvider
{
	private const string XBindPrefix = "{x:Bind";

	private const string ModeExpression = "Mode=";
	private const string PathExpression = "Path=";
	/// <summary>
	/// The three fixed x:Bind mode values; ToArray hands each request its own copy.
	/// </summary>
	private readonly IReadOnlyList<CompletionItem> _modeCompletions =
	[
		new CompletionItem { Label = "OneTime", Kind = CompletionItemKind.Value },
		new CompletionItem { Label = "OneWay", Kind = CompletionItemKind.Value },
		new CompletionItem { Label = "TwoWay", Kind = CompletionItemKind.Value },
	];

	public int Order => 1;

	public async Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context)
	{
		if (!CanHandle(context.Node, context.Position))
		{
			return null;
		}

		// CanHandle has already shown that an attribute ancestor exists, so First cannot throw
		// here. propertyName is the attribute being bound and goes to the server lookup.
		var attribute = context.Node!.AncestorNodes(true).OfType<XmlAttributeSyntax>().First();
		var propertyName = attribute.NameNode.LocalName ?? "";
		var documentClassName = GetDocumentClassName(context.OpenedDocument);
		if (!attribute.Value.StartsWith(XBindPrefix))
		{
			return null;
		}

		var data = attribute.Value;
		// Caret offset inside the value text, where the extra -1 steps over one character at the
		// value node's start. An offset that falls inside the seven-character prefix yields an
		// empty list.
		var position = context.Position - attribute.ValueNode.Start - 1;
		if(position < XBindPrefix.Length)
		{
			return [];
		}

		// A caret past the value, after its closing quote, is left to the other providers.
		if (position > data.Length)
		{
			return null;
		}

		// Worked case: the value "{x:Bind Mode=On" with the caret at its end gives position 15.
		// The last separator is '=' at index 12, so part becomes "{x:Bind Mode=" and the modes are
		// offered.
		string part = data[..position];
		var splitIndex = part.LastIndexOfAny(new[] { ' ', '=', ',' });
		if (splitIndex < 0)
		{
			return [];
		}

		// Cutting at the last separator drops the partly typed word, so the checks below see only
		// the text before it.
		part = data.Substring(0, splitIndex + 1);
		if (part.EndsWith(ModeExpression))
		{
			return _modeCompletions.ToArray();
		}

		// Only Path= or a space before the word leads to a symbol lookup; a comma or any other
		// key= yields nothing.
		if (!part.EndsWith(PathExpression) && !part.EndsWith(' '))
		{
			return [];
		}

		var elementNode = context.Node!.AncestorNodes(true).
			OfType<IXmlElementSyntax>().
			FirstOrDefault();

		// Nearest element, the current one included, that declares x:DataType. It names the
		// binding source type for the server lookup.
		var nodeWithDataType = context.Node!.AncestorNodes(true).
			OfType<IXmlElementSyntax>()
			.FirstOrDefault(e => e.Attributes.Any(a => a.Name == "x:DataType"));

		string? dataTypeTypeName = null;
		string? dataTypeNamespace = null;
		if (nodeWithDataType != null)
		{
			// A value like "local:MyVm" gives the prefix resolved to a namespace plus the type
			// name. A bare "MyVm" gives only the type, and any other shape leaves both null.
			var dataType = nodeWithDataType.Attributes.First(a => a.Name == "x:DataType").Value?.Split(":");
			if (dataType is { Length: 1 })
			{
				dataTypeTypeName = dataType[0];
			}
			else if (dataType is { Length: 2 })
			{
				dataTypeNamespace = context.Node.FindNamespace(dataType[0]);
				dataTypeTypeName = dataType[1];
			}
		}

		if (elementNode is XmlNodeSyntax elementSyntax &&
			elementSyntax.FindNodeDetails() is { } details)
		{
			// Sends the element's XML namespace and type, the bound property, the data type and
			// the x:Class name so the server can list candidate members.
			var find = await context.Server.FindXBindAsync(new FindXBindParams()
			{
				DataTypeName = dataTypeTypeName,
				DataTypeNs = dataTypeNamespace,
				XmlNs = details.XmlNs,
				TypeName = details.Name,
				PropertyName = propertyName,
				DocumentClassName = documentClassName
			});

			if (find.Symbols is not null)
			{
				return find.Symbols.Select(s =>
				new CompletionItem()
				{
					Label = s.Name ?? "<Unknown>",
					InsertText = s.Name,
					Kind = s.SymbolType.ToCompletionItemKind()
				}).ToArray();
			}
		}

		// Reached when element details or the symbol list are missing, leaving the request
		// unanswered by this provider.
		return null;
	}

	/// <summary>
	/// Matches any attribute except namespace declarations, the reverse of the xmlns provider's
	/// test.
	/// </summary>
	private bool CanHandle(SyntaxNode? node, int position)
		=> node?
		.AncestorNodes(true)
		.OfType<XmlAttributeSyntax>()
		.FirstOrDefault() is { } attribute && !attribute.IsAttributeNamespaceDeclaration();

	/// <summary>
	/// Reads x:Class from the root element and yields null when the root has no such attribute.
	/// </summary>
	private string? GetDocumentClassName(OpenedDocument document)
		=> document.Document.Root!.Attributes
		.FirstOrDefault(a => a.Key == "x:Class").Value;

	private string? FindNamespace(string xmlNs, SyntaxNode source)
	{
		var namespaceDefinition = source.AncestorNodes(true)
			.OfType<IXmlElementSyntax>()
			.FirstOrDefault(e => e.Attributes.Any(a => a.Name == "xmlns:" + xmlNs));

		var namespaceDeclaration = namespaceDefinition?.Attributes.First(a => a.Name == "xmlns:" + xmlNs).Value;
		if (namespaceDeclaration?.StartsWith("using:") == true)
		{
			return namespaceDeclaration["using:".Length..];
		}

		return null;
	}
}
