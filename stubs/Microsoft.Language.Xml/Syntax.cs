// Stand-in for the Microsoft.Language.Xml package, written for this project's callers (the XAML
// completion providers and XmlDocument): a full-fidelity XML syntax tree. Every character of the
// text belongs to exactly one token or one whitespace trivia, and whitespace belongs to the token
// before it, so a node starts at its own first character and positions map back exactly.
namespace Microsoft.Language.Xml;

public enum SyntaxKind
{
	XmlDocument,
	XmlElement,
	XmlEmptyElement,
	XmlElementStartTag,
	XmlElementEndTag,
	XmlAttribute,
	XmlName,
	XmlPrefix,
	XmlString,
	XmlNameToken,
	XmlTextLiteralToken,
	/// <summary>A comment, processing instruction, CDATA section or DOCTYPE, kept whole.</summary>
	XmlMarkupToken,
	PunctuationToken,
	WhitespaceTrivia,
}

/// <summary>
/// Contains is true from the first character up to right after the last one, so it answers
/// whether a caret is in the node.
/// </summary>
public readonly struct TextSpan(int start, int end)
{
	public int Start { get; } = start;
	public int End { get; } = end;

	public bool Contains(int position) => position >= Start && position <= End;
}

public interface INamedXmlNode
{
	string Name { get; }
}

/// <summary>An element with its attributes as name/value pairs.</summary>
public interface IXmlElement
{
	string Name { get; }
	IEnumerable<KeyValuePair<string, string>> Attributes { get; }
}

public interface IXmlElementSyntax
{
	string Name { get; }
	IEnumerable<XmlAttributeSyntax> Attributes { get; }
}

public abstract class SyntaxNode
{
	private readonly List<SyntaxNode> _children = [];

	internal SyntaxNode(SyntaxKind kind, int start, IEnumerable<SyntaxNode> children)
	{
		Kind = kind;
		Start = start;
		foreach (var child in children)
		{
			Add(child);
		}
	}

	public SyntaxNode? Parent { get; private set; }
	public SyntaxKind Kind { get; }
	public int Start { get; }
	public int SpanStart => Start;

	/// <summary>From the node's first character to the end of its last token, trailing whitespace excluded.</summary>
	public TextSpan Span => new(Start, SpanEnd);

	/// <summary>The attributes of an element; empty on every other node.</summary>
	public virtual IEnumerable<XmlAttributeSyntax> Attributes => [];

	internal IReadOnlyList<SyntaxNode> Children => _children;
	internal virtual int SpanEnd => _children.Count > 0 ? _children[^1].SpanEnd : Start;
	internal int FullEnd => _children.Count > 0 ? _children[^1].FullEnd : SpanEnd;

	/// <summary>
	/// The parents from the nearest up; a trivia goes up through its token unless ascendOutOfTrivia
	/// is false.
	/// </summary>
	public IEnumerable<SyntaxNode> AncestorNodes(bool ascendOutOfTrivia)
		=> this is SyntaxTrivia && !ascendOutOfTrivia ? [] : Ancestors();

	public IEnumerable<SyntaxNode> Ancestors()
	{
		for (var node = Parent; node != null; node = node.Parent)
		{
			yield return node;
		}
	}

	public IEnumerable<SyntaxNode> AncestorsAndSelf() => Ancestors().Prepend(this);

	/// <summary>
	/// A node with no text (a missing name) gets its parent but stays out of the children, so every
	/// child covers at least one character.
	/// </summary>
	internal void Add(SyntaxNode child)
	{
		child.Parent = this;
		if (child.FullEnd > child.Start)
		{
			_children.Add(child);
		}
	}

	/// <summary>The token or trivia holding the character at position; past the end, the last one.</summary>
	internal virtual SyntaxNode? FindLeaf(int position)
	{
		foreach (var child in _children)
		{
			if (position < child.FullEnd)
			{
				return child.FindLeaf(position);
			}
		}

		return _children.Count > 0 ? _children[^1].FindLeaf(position) : null;
	}
}

/// <summary>A run of whitespace; its parent is the token it follows (or the document, at the start of the text).</summary>
public sealed class SyntaxTrivia : SyntaxNode
{
	private readonly int _length;

	internal SyntaxTrivia(int start, int length) : base(SyntaxKind.WhitespaceTrivia, start, [])
		=> _length = length;

	internal override int SpanEnd => Start + _length;
	internal override SyntaxNode? FindLeaf(int position) => this;
}

/// <summary>A token; the whitespace after it is its one child, a trivia.</summary>
public abstract class SyntaxToken : SyntaxNode
{
	internal SyntaxToken(SyntaxKind kind, int start, string text) : base(kind, start, [])
		=> Text = text;

	internal string Text { get; }
	internal override int SpanEnd => Start + Text.Length;
	internal override SyntaxNode? FindLeaf(int position) => position < SpanEnd || Children.Count == 0 ? this : Children[0];
}

public sealed class XmlNameTokenSyntax : SyntaxToken
{
	internal XmlNameTokenSyntax(int start, string text) : base(SyntaxKind.XmlNameToken, start, text)
	{
	}

	public string Name => Text;
}

/// <summary>Markup characters: &lt; &gt; /&gt; &lt;/ = : quotes, and any stray character inside a tag.</summary>
public sealed class PunctuationSyntax : SyntaxToken
{
	internal PunctuationSyntax(int start, string text) : base(SyntaxKind.PunctuationToken, start, text)
	{
	}
}

/// <summary>Text between elements or inside quotes (XmlTextLiteralToken), or kept-whole markup (XmlMarkupToken).</summary>
public sealed class XmlTextTokenSyntax : SyntaxToken
{
	internal XmlTextTokenSyntax(SyntaxKind kind, int start, string text) : base(kind, start, text)
	{
	}
}

public abstract class XmlNodeSyntax : SyntaxNode
{
	internal XmlNodeSyntax(SyntaxKind kind, int start, IEnumerable<SyntaxNode> children) : base(kind, start, children)
	{
	}
}

public sealed class XmlDocumentSyntax : XmlNodeSyntax
{
	internal XmlDocumentSyntax(IEnumerable<SyntaxNode> children) : base(SyntaxKind.XmlDocument, 0, children)
	{
	}

	/// <summary>The first element at the top level.</summary>
	public IXmlElement? Root => Children.OfType<IXmlElement>().FirstOrDefault();

	/// <summary>The token or trivia holding the character at position; at or past the end of the text, the last one.</summary>
	public SyntaxNode? FindNode(int position) => FindLeaf(position);
}

/// <summary>An element written with a start tag; its content and end tag may be missing.</summary>
public sealed class XmlElementSyntax : XmlNodeSyntax, IXmlElement, IXmlElementSyntax, INamedXmlNode
{
	private readonly XmlElementStartTagSyntax _startTag;

	internal XmlElementSyntax(XmlElementStartTagSyntax startTag, IEnumerable<SyntaxNode> children)
		: base(SyntaxKind.XmlElement, startTag.Start, children)
		=> _startTag = startTag;

	public XmlNameSyntax NameNode => _startTag.NameNode;
	public string Name => NameNode.FullName;
	public override IEnumerable<XmlAttributeSyntax> Attributes => _startTag.Children.OfType<XmlAttributeSyntax>();

	IEnumerable<KeyValuePair<string, string>> IXmlElement.Attributes
		=> Attributes.Select(a => new KeyValuePair<string, string>(a.Name, a.Value));
}

/// <summary>&lt;Name attributes&gt;, or &lt;Name attributes with no &gt; yet.</summary>
public sealed class XmlElementStartTagSyntax : XmlNodeSyntax, INamedXmlNode
{
	internal XmlElementStartTagSyntax(int start, XmlNameSyntax nameNode, IEnumerable<SyntaxNode> children)
		: base(SyntaxKind.XmlElementStartTag, start, children)
		=> NameNode = nameNode;

	internal XmlNameSyntax NameNode { get; }
	public string Name => NameNode.FullName;
}

public sealed class XmlElementEndTagSyntax : XmlNodeSyntax
{
	internal XmlElementEndTagSyntax(int start, IEnumerable<SyntaxNode> children)
		: base(SyntaxKind.XmlElementEndTag, start, children)
	{
	}
}

/// <summary>&lt;Name attributes/&gt;.</summary>
public sealed class XmlEmptyElementSyntax : XmlNodeSyntax, IXmlElement, IXmlElementSyntax, INamedXmlNode
{
	private readonly XmlNameSyntax _nameNode;

	internal XmlEmptyElementSyntax(int start, XmlNameSyntax nameNode, IEnumerable<SyntaxNode> children)
		: base(SyntaxKind.XmlEmptyElement, start, children)
		=> _nameNode = nameNode;

	public string Name => _nameNode.FullName;
	public override IEnumerable<XmlAttributeSyntax> Attributes => Children.OfType<XmlAttributeSyntax>();

	IEnumerable<KeyValuePair<string, string>> IXmlElement.Attributes
		=> Attributes.Select(a => new KeyValuePair<string, string>(a.Name, a.Value));
}

/// <summary>Name, then = and a quoted value when they have been written.</summary>
public sealed class XmlAttributeSyntax : XmlNodeSyntax
{
	internal XmlAttributeSyntax(int start, XmlNameSyntax nameNode, XmlStringSyntax? valueNode, IEnumerable<SyntaxNode> children)
		: base(SyntaxKind.XmlAttribute, start, children)
	{
		NameNode = nameNode;
		ValueNode = valueNode;
	}

	public XmlNameSyntax NameNode { get; }
	public string Name => NameNode.FullName;

	/// <summary>Starts at the opening quote; null when no quote has been written.</summary>
	public XmlStringSyntax? ValueNode { get; }

	/// <summary>The text between the quotes; empty when there is none.</summary>
	public string Value => ValueNode?.Text ?? "";

	public bool IsNamespaceDeclaration => NameNode.Prefix == "xmlns" || NameNode.FullName == "xmlns";
}

/// <summary>An opening quote, the text (one XmlTextLiteralToken, spaces included) and the closing quote if written.</summary>
public sealed class XmlStringSyntax : XmlNodeSyntax
{
	internal XmlStringSyntax(int start, string text, IEnumerable<SyntaxNode> children)
		: base(SyntaxKind.XmlString, start, children)
		=> Text = text;

	internal string Text { get; }
}

/// <summary>
/// A name such as "local:Panel": an XmlPrefixSyntax ("local" and ":") then the local name token;
/// a name without a colon is only the local name token.
/// </summary>
public sealed class XmlNameSyntax : XmlNodeSyntax
{
	internal XmlNameSyntax(int start, string prefix, string localName, IEnumerable<SyntaxNode> children)
		: base(SyntaxKind.XmlName, start, children)
	{
		Prefix = prefix;
		LocalName = localName;
	}

	/// <summary>Empty when the name has no prefix.</summary>
	public string Prefix { get; }
	public string LocalName { get; }
	public string FullName => Prefix.Length > 0 ? Prefix + ":" + LocalName : LocalName;
}

public sealed class XmlPrefixSyntax : XmlNodeSyntax
{
	internal XmlPrefixSyntax(XmlNameTokenSyntax name, PunctuationSyntax colon)
		: base(SyntaxKind.XmlPrefix, name.Start, [name, colon])
		=> Name = name;

	public XmlNameTokenSyntax Name { get; }
}
