/*
 * Supplies completions for the value of an xmlns namespace declaration. It offers a fixed table of
 * common XAML and platform namespaces, preselecting the one whose key matches the declared prefix.
 * It then adds namespaces found by the server that begin with the typed text. Each value becomes
 * an item labelled either as an http URI or in using: form, and duplicate labels are dropped.
 */
using System.Linq;
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using Uno.LanguageServer;
using Uno.LSP.Roslyn.Messages;
using Uno.LSP.Text;

namespace Uno.LSP.Completion;

internal class XmlnsCompletionProvider : ICompletionProvider
{
	public int Order => 0;

	/// <summary>
	/// Keys are prefixes matched against the attribute's lowercased local name. Values are either
	/// URIs or CLR namespaces, which CreateCompletionItem turns into using: forms, and several keys
	/// share a value.
	/// </summary>
	private static readonly Dictionary<string, string> CommonNamespaces = new()
	{
		{ "xmlns", "http://schemas.microsoft.com/winfx/2006/xaml/presentation" },
		{ "xaml", "http://schemas.microsoft.com/winfx/2009/xaml" },
		{ "d", "http://schemas.microsoft.com/expression/blend/2008" },
		{ "x", "http://schemas.microsoft.com/winfx/2006/xaml" },
		{ "mc", "http://schemas.openxmlformats.org/markup-compatibility/2006" },
		{ "win", "http://schemas.microsoft.com/winfx/2006/xaml/presentation" },
		{ "xamarin", "http://uno.ui/xamarin" },
		{ "not_win", "http://uno.ui/not_win" },
		{ "android", "http://uno.ui/android" },
		{ "ios", "http://uno.ui/ios" },
		{ "wasm", "http://uno.ui/wasm" },
		{ "macos", "http://uno.ui/macos" },
		{ "skia", "http://uno.ui/skia" },
		{ "netstdref", "http://uno.ui/netstdref" },
		{ "not_android", "http://schemas.microsoft.com/winfx/2006/xaml/presentation" },
		{ "not_ios", "http://schemas.microsoft.com/winfx/2006/xaml/presentation" },
		{ "not_wasm", "http://schemas.microsoft.com/winfx/2006/xaml/presentation" },
		{ "not_macos", "http://schemas.microsoft.com/winfx/2006/xaml/presentation" },
		{ "not_skia", "http://schemas.microsoft.com/winfx/2006/xaml/presentation" },
		{ "not_netstdref", "http://uno.ui/not_netstdref" },
		{ "winui", "Microsoft.UI.Xaml.Controls" },
		{ "mux", "Microsoft.UI.Xaml.Controls" },
		{ "muxc", "Microsoft.UI.Xaml.Controls" }
	};

	public async Task<CompletionItem[]?> TryGetCompletionItemsAsync(TextCompletionContext context)
	{
		if (!CanHandle(context.Node, context.Position))
		{
			return null;
		}

		var attribute = context.Node!.AncestorNodes(true).OfType<XmlAttributeSyntax>().First();
		var localName = attribute.NameNode.LocalName ?? "";
		var results = new List<CompletionItem>();
		// Declaring xmlns:muxc, for instance, puts a preselected using:Microsoft.UI.Xaml.Controls
		// at the head of the list.
		if (CommonNamespaces.TryGetValue(localName.ToLowerInvariant(), out var value))
		{
			var item = CreateCompletionItem(value);
			item.Preselect = true;
			results.Add(item);
		}

		results.AddRange(CommonNamespaces.Values.Select(CreateCompletionItem).ToArray());

		var rest = attribute.Value;
		// The server search takes a bare namespace prefix, so a typed using: is stripped first;
		// "using:Uno.U" searches for "Uno.U".
		if (rest.StartsWith("using:"))
		{
			rest = rest["using:".Length..];
		}

		var find = await context.Server.FindNamespacesStartingWithAsync(new FindNamespacesStartingWithParams()
		{
			Name = rest
		});

		var namespaces = find.Symbols.Select(n => CreateCompletionItem(n.Namespace));
		results.AddRange(namespaces);

		// DistinctBy keeps the first item per label, so the preselected copy survives and the
		// shared table values collapse to one entry each.
		return results.DistinctBy(r => r.Label).ToArray();
	}

	private CompletionItem CreateCompletionItem(string namespaceValue)
	{
		var label = namespaceValue;
		if (!label.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
		{
			label = "using:" + label;
		}

		return new CompletionItem()
		{
			Label = label,
			InsertText = label,
			Kind = CompletionItemKind.TypeDefinition
		};
	}

	/// <summary>
	/// True only when the caret's nearest attribute is itself a namespace declaration.
	/// </summary>
	private bool CanHandle(SyntaxNode? node, int position)
		=> node?
		.AncestorNodes(true)
		.OfType<XmlAttributeSyntax>()
		.FirstOrDefault() is { } attribute && attribute.IsAttributeNamespaceDeclaration();
}
