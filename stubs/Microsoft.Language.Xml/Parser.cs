// Stand-in for the Microsoft.Language.Xml package, written for this project's callers: the parse
// entry point. It never throws: text being typed still parses into tags, attributes and elements.
namespace Microsoft.Language.Xml;

/// <summary>
/// A hand-written scan of the text. An unfinished start tag ("&lt;local:Pa" with no "&gt;") is the
/// start tag of an element that ends there; an attribute name with no "=" or value yet is an
/// attribute with an empty value; an unclosed quote ends at the next tag or at the end of the text;
/// an element without its end tag ends where an outer element's end tag, or the text, ends.
/// </summary>
public sealed class Parser
{
	private readonly string _text;
	private int _position;

	private Parser(string text) => _text = text;

	public static XmlDocumentSyntax ParseText(string text) => new Parser(text).ParseDocument();

	private XmlDocumentSyntax ParseDocument()
	{
		var children = new List<SyntaxNode>();
		if (ParseTrivia() is { } leading)
		{
			children.Add(leading);
		}

		while (_position < _text.Length)
		{
			// At the top level no element is open, so an end tag stands on its own.
			if (ParseContent(children, []) is { } endTag)
			{
				children.Add(endTag);
			}
		}

		return new XmlDocumentSyntax(children);
	}

	/// <summary>
	/// Adds the content of an element to children; returns the end tag that closes it, or null when
	/// the text ends or an end tag of an outer element comes first (left for that element).
	/// </summary>
	private XmlElementEndTagSyntax? ParseContent(List<SyntaxNode> children, List<string> openNames)
	{
		while (_position < _text.Length)
		{
			if (At("</"))
			{
				var index = openNames.LastIndexOf(PeekName(_position + 2));
				// An end tag naming no open element closes the innermost one.
				if (index < 0 || index == openNames.Count - 1)
				{
					return ParseEndTag();
				}

				return null;
			}

			if (At("<!") || At("<?"))
			{
				children.Add(ParseMarkup());
			}
			else if (At("<"))
			{
				children.Add(ParseElement(openNames));
			}
			else
			{
				children.Add(ParseText());
			}
		}

		return null;
	}

	private XmlNodeSyntax ParseElement(List<string> openNames)
	{
		var start = _position;
		var parts = new List<SyntaxNode> { ParsePunctuation(1) };
		var name = ParseName();
		parts.Add(name);

		while (_position < _text.Length && !At("<") && !At(">") && !At("/>"))
		{
			if (IsNameChar(_text[_position]) || _text[_position] is '=' or '"' or '\'')
			{
				parts.Add(ParseAttribute());
			}
			else
			{
				parts.Add(ParsePunctuation(1));
			}
		}

		if (At("/>"))
		{
			parts.Add(ParsePunctuation(2));
			return new XmlEmptyElementSyntax(start, name, parts);
		}

		if (!At(">"))
		{
			// No ">" yet: the element is only its start tag and ends here.
			var unfinished = new XmlElementStartTagSyntax(start, name, parts);
			return new XmlElementSyntax(unfinished, [unfinished]);
		}

		parts.Add(ParsePunctuation(1));
		var startTag = new XmlElementStartTagSyntax(start, name, parts);
		var children = new List<SyntaxNode> { startTag };

		openNames.Add(name.FullName);
		var endTag = ParseContent(children, openNames);
		openNames.RemoveAt(openNames.Count - 1);

		if (endTag != null)
		{
			children.Add(endTag);
		}

		return new XmlElementSyntax(startTag, children);
	}

	private XmlElementEndTagSyntax ParseEndTag()
	{
		var start = _position;
		var parts = new List<SyntaxNode> { ParsePunctuation(2), ParseName() };
		while (_position < _text.Length && !At("<") && !At(">"))
		{
			parts.Add(ParsePunctuation(1));
		}

		if (At(">"))
		{
			parts.Add(ParsePunctuation(1));
		}

		return new XmlElementEndTagSyntax(start, parts);
	}

	/// <summary>Called on a name character, "=" or a quote, so it always moves on.</summary>
	private XmlAttributeSyntax ParseAttribute()
	{
		var start = _position;
		var name = ParseName();
		var parts = new List<SyntaxNode> { name };
		if (At("="))
		{
			parts.Add(ParsePunctuation(1));
		}

		XmlStringSyntax? value = null;
		if (_position < _text.Length && _text[_position] is '"' or '\'')
		{
			parts.Add(value = ParseString());
		}

		return new XmlAttributeSyntax(start, name, value, parts);
	}

	private XmlStringSyntax ParseString()
	{
		var start = _position;
		var quote = _text[_position];
		var parts = new List<SyntaxNode> { new PunctuationSyntax(start, quote.ToString()) };
		_position++;

		var textStart = _position;
		while (_position < _text.Length && _text[_position] != quote && _text[_position] != '<')
		{
			_position++;
		}

		var text = _text[textStart.._position];
		if (text.Length > 0)
		{
			parts.Add(new XmlTextTokenSyntax(SyntaxKind.XmlTextLiteralToken, textStart, text));
		}

		if (_position < _text.Length && _text[_position] == quote)
		{
			parts.Add(ParsePunctuation(1));
		}

		return new XmlStringSyntax(start, text, parts);
	}

	/// <summary>May be empty (no characters taken) when no name has been written yet.</summary>
	private XmlNameSyntax ParseName()
	{
		var start = _position;
		var text = PeekName(start);
		_position += text.Length;

		var parts = new List<SyntaxNode>();
		SyntaxToken? last = null;
		var prefix = "";
		var localName = text;
		var colon = text.IndexOf(':');
		if (colon > 0)
		{
			prefix = text[..colon];
			localName = text[(colon + 1)..];
			var colonToken = new PunctuationSyntax(start + colon, ":");
			parts.Add(new XmlPrefixSyntax(new XmlNameTokenSyntax(start, prefix), colonToken));
			last = colonToken;
		}

		if (localName.Length > 0)
		{
			var localToken = new XmlNameTokenSyntax(start + text.Length - localName.Length, localName);
			parts.Add(localToken);
			last = localToken;
		}

		if (last != null && ParseTrivia() is { } trivia)
		{
			last.Add(trivia);
		}

		return new XmlNameSyntax(start, prefix, localName, parts);
	}

	/// <summary>Text between elements, up to the next tag; whitespace after it is its trivia.</summary>
	private SyntaxToken ParseText()
	{
		var start = _position;
		while (_position < _text.Length && _text[_position] != '<')
		{
			_position++;
		}

		while (_position > start && char.IsWhiteSpace(_text[_position - 1]))
		{
			_position--;
		}

		return WithTrivia(new XmlTextTokenSyntax(SyntaxKind.XmlTextLiteralToken, start, _text[start.._position]));
	}

	/// <summary>A comment, CDATA section, processing instruction or DOCTYPE, up to its end or the end of the text.</summary>
	private SyntaxToken ParseMarkup()
	{
		var (opening, closing) = At("<!--") ? ("<!--", "-->")
			: At("<![CDATA[") ? ("<![CDATA[", "]]>")
			: At("<?") ? ("<?", "?>")
			: ("<!", ">");
		var start = _position;
		var end = _text.IndexOf(closing, start + opening.Length, StringComparison.Ordinal);
		_position = end < 0 ? _text.Length : end + closing.Length;

		return WithTrivia(new XmlTextTokenSyntax(SyntaxKind.XmlMarkupToken, start, _text[start.._position]));
	}

	private SyntaxToken ParsePunctuation(int length)
	{
		var token = new PunctuationSyntax(_position, _text.Substring(_position, length));
		_position += length;
		return WithTrivia(token);
	}

	private SyntaxToken WithTrivia(SyntaxToken token)
	{
		if (ParseTrivia() is { } trivia)
		{
			token.Add(trivia);
		}

		return token;
	}

	private SyntaxTrivia? ParseTrivia()
	{
		var start = _position;
		while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
		{
			_position++;
		}

		return _position > start ? new SyntaxTrivia(start, _position - start) : null;
	}

	private string PeekName(int start)
	{
		var end = start;
		while (end < _text.Length && IsNameChar(_text[end]))
		{
			end++;
		}

		return _text[start..end];
	}

	private bool At(string value) => string.CompareOrdinal(_text, _position, value, 0, value.Length) == 0;

	private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '-' or '.' or ':';
}
