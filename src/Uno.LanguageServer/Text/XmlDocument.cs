/*
 * Resolves XML namespace prefixes for nodes of a parsed XML tree. FindNodeDetails splits a named
 * node's name into prefix and local name, then asks FindNamespace for the URI. FindNamespace walks
 * up from the node and returns the first binding found for that prefix. Each element's
 * declarations are built once and cached against that element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Language.Xml;
using Uno.Collections;

namespace Uno.LSP.Text
{
	internal static class XmlDocument
	{
		public static (string? NamePrefix, string? XmlNs, string? Name, string? XmlName)? FindNodeDetails(this XmlNodeSyntax? node)
		{
			var ns = "";
			var name = "";
			var xmlName = "";

			if(node is INamedXmlNode named)
			{
				xmlName = named.Name;
				var names = named.Name.Split(":");

				// For "x:Button" this gives prefix "x" and name "Button". An unprefixed name keeps
				// the empty prefix, which later matches a bare xmlns declaration.
				if(names.Length > 1)
				{
					name = names[1];
					ns = names[0];
				}
				else
				{
					name = named.Name;
				}
			}
			else
			{
				ns = node.Parent is XmlPrefixSyntax prefixSyntax ? prefixSyntax.Name.Name : "";
			}

			var nsUri = node.FindNamespace(ns);

			return (ns, nsUri, name, xmlName);
		}


		private static WeakAttachedDictionary<IXmlElement, string> _namespaceCache = new WeakAttachedDictionary<IXmlElement, string>();

		public static string? FindNamespace(this SyntaxNode node, string? prefix)
		{
			foreach(var ancestor in node.AncestorsAndSelf())
			{
				if(ancestor is IXmlElement element)
				{
					var namespaces = _namespaceCache.GetValue(element, "namespaces", () =>
					{
						if(ancestor.Attributes.Any(IsAttributeNamespaceDeclaration))
						{
							var ns = new List<(string, string)>();
							foreach(var a in ancestor.Attributes.Where(a => a.IsAttributeNamespaceDeclaration()))
							{
								var pre = "";
								// A bare xmlns declaration is stored under the empty prefix, the
								// same key an unprefixed name looks up.
								if(a.NameNode.FullName != "xmlns")
								{
									pre = a.NameNode.LocalName;
								}

								var val = a.Value ?? "";

								if(val.StartsWith("using:"))
								{
									val = val.Substring("using:".Length);
								}

								ns.Add((pre, val));
							}

							return ns.ToArray();
						}

						return [];
					});

					// When nothing matches, FirstOrDefault on the tuple array gives a default
					// tuple whose Item2 is null, so the search moves on to the next ancestor.
					var namespaceForPrefix = namespaces.FirstOrDefault(n => n.Item1 == prefix).Item2;
					if(namespaceForPrefix != null)
					{
						return namespaceForPrefix;
					}
				}
			}

			return null;
		}

		public static bool IsAttributeNamespaceDeclaration(this XmlAttributeSyntax a)
			=> a.IsNamespaceDeclaration || a.Name.Equals("xmlns", StringComparison.Ordinal);
	}
}
