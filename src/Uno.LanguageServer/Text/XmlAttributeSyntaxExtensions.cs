/*
 * Gives the prefix and the local name of an XML attribute's qualified name, the parts before and
 * after its colon.
 */
using Microsoft.Language.Xml;

namespace Uno.LSP.Text
{
	public static class XmlAttributeSyntaxExtensions
	{
		public static string GetXmlNamespace(this XmlAttributeSyntax syntax)
			=> syntax.NameNode.Prefix;

		public static string GetSimpleName(this XmlAttributeSyntax syntax)
			=> syntax.NameNode.LocalName;
	}
}
