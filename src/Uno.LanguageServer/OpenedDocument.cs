using System.Diagnostics.CodeAnalysis;
using Microsoft.Language.Xml;
using Microsoft.VisualStudio.LanguageServer.Protocol;

namespace Uno.LanguageServer
{
	/// <summary>
	/// The text of an open document and its syntax tree; the tree is rebuilt by Refresh, not when
	/// Text is set.
	/// </summary>
	public class OpenedDocument
	{
		public OpenedDocument(TextDocumentItem item)
		{
			Text = item.Text;
			Refresh();
		}

		public string Text { get; set; }

		public XmlDocumentSyntax Document { get; private set; }

		[MemberNotNull(nameof(Document))]
		public void Refresh()
			=> Document = Parser.ParseText(Text);

		/// <summary>
		/// Turns an LSP position into an offset in Text (lines end at \r\n, \r or \n) and finds the
		/// token or trivia holding the character at that offset; at the end of the text, the last one.
		/// </summary>
		public (SyntaxNode? node, int position) FindNode(int line, int character)
		{
			var position = 0;
			for (var i = 0; i < line && position < Text.Length; i++)
			{
				while (position < Text.Length && Text[position] != '\r' && Text[position] != '\n')
				{
					position++;
				}

				if (position < Text.Length && Text[position++] == '\r' && position < Text.Length && Text[position] == '\n')
				{
					position++;
				}
			}

			position += character;
			return (Document.FindNode(position), position);
		}
	}
}
