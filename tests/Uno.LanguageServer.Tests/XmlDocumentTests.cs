/*
 * Tests the XML-side completion helpers without a server. Page wraps a body in a Page root that
 * declares the default, x, local and controls namespaces. At turns an offset into an LSP position.
 * Context parses text with a '|' caret into a TextCompletionContext, and Tag climbs to the
 * enclosing tag. ServerTests imports Page, At and Presentation statically.
 */
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using StreamJsonRpc;
using Uno.LanguageServer;
using Uno.LSP.Completion;
using Uno.LSP.Roslyn.Messages;
using Uno.LSP.Text;
using Xunit;

namespace Uno.LSP.Tests;

public class XmlDocumentTests
{
	public const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

	public static string Page(string body) => $"""
		<Page x:Class="Sample.App.MainPage"
		      xmlns="{Presentation}"
		      xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
		      xmlns:local="using:Sample.App"
		      xmlns:controls="using:Sample.Controls">
		{body}
		</Page>

		""";

	/// <summary>
	/// The LSP position of an offset, through the line lengths that TextUtilities gives.
	/// </summary>
	public static Position At(string text, int offset)
	{
		var lengths = text.GetLineLengths();
		var line = TextUtilities.GetLineNumber(offset, lengths);
		return new Position { Line = line, Character = offset - lengths.Take(line).Sum() };
	}

	static TextCompletionContext Context(string textWithCaret)
	{
		var caret = textWithCaret.IndexOf('|');
		var text = textWithCaret.Remove(caret, 1);
		var item = new TextDocumentItem { Uri = new Uri("file:///t.xaml"), LanguageId = "xaml", Text = text };
		var parameters = new CompletionParams { TextDocument = new TextDocumentIdentifier { Uri = item.Uri }, Position = At(text, caret) };
		var document = new OpenedDocument(item);
		// The Roslyn proxy is attached to an empty MemoryStream, so nothing answers it. These
		// tests read only the parsed node and position.
		return new TextCompletionContext(parameters, document, JsonRpc.Attach<IRoslynServer>(new MemoryStream()));
	}

	/// <summary>
	/// The search includes the node itself and returns the nearest start tag or empty element;
	/// First throws if there is none.
	/// </summary>
	static XmlNodeSyntax Tag(TextCompletionContext context)
		=> context.Node!.AncestorNodes(true).OfType<XmlNodeSyntax>().First(n => n is XmlElementStartTagSyntax or XmlEmptyElementSyntax);

	/// <summary>
	/// An empty prefix resolves to the default namespace. The expected values drop "using:", keep
	/// the prefix in xmlName, and take a partial name such as "Ma" as typed. The Grid's own
	/// controls declaration wins over the root's.
	/// </summary>
	[Theory]
	[InlineData("<controls:Pa|nel />", "controls", "Sample.Controls", "Panel", "controls:Panel")]
	[InlineData("<Pa|nel />", "", Presentation, "Panel", "Panel")]
	[InlineData("<local:Ma|", "local", "Sample.App", "Ma", "local:Ma")]
	[InlineData("<Grid xmlns:controls=\"using:Near\"><controls:Pa|nel /></Grid>", "controls", "Near", "Panel", "controls:Panel")]
	public void FindNodeDetails_SplitsPrefixAndName_AndResolvesTheNearestDeclaration(string body, string prefix, string xmlns, string name, string xmlName)
		=> Assert.Equal((prefix, xmlns, name, xmlName), Tag(Context(Page(body))).FindNodeDetails());

	[Fact]
	public void FindNamespace_OfAnUndeclaredPrefix_IsNull()
		=> Assert.Null(Context(Page("<Pa|nel />")).Node!.FindNamespace("other"));

	[Fact]
	public void Context_OnATextLiteral_TakesTheNodeBeforeTheCaret_AndKeepsTheCaret()
	{
		// The marker's index in the marked text equals the caret offset after removal, since
		// nothing precedes it twice.
		var text = Page("<Panel Orientation=\"|Vertical\" />");
		var context = Context(text);
		Assert.IsType<PunctuationSyntax>(context.Node);
		Assert.Equal(text.IndexOf('|'), context.Position);

		// At column 0 there is nothing before the caret to take.
		Assert.Equal(SyntaxKind.XmlTextLiteralToken, Context(Page("<Grid>\n|text</Grid>")).Node!.Kind);
	}

	[Fact]
	public void Context_InAnXmlnsPrefixAttribute_IsANamespaceDeclaration()
	{
		// The nearest attribute above the caret is xmlns:foo itself.
		var declaration = Context(Page("<Grid xmlns:foo=\"|\" />")).Node!.AncestorNodes(true).OfType<XmlAttributeSyntax>().First();
		Assert.True(declaration.IsAttributeNamespaceDeclaration());
	}
}
