/*
 * Translates a symbol-kind name, given as a string, into the LSP completion item kind that a
 * completion list shows for it.
 */
using Microsoft.VisualStudio.LanguageServer.Protocol;
using System;

namespace Uno.LSP.Extensions
{
	public static class StringExtensions
	{
		/// <summary>
		/// Matching is exact and case-sensitive, and any other string, including null, falls to the
		/// discard arm and yields None. Several names share one kind: "Struct", "Structure" and
		/// "FunctionPointer" all give Struct. Because of this, the mapping cannot be reversed.
		/// </summary>
		public static CompletionItemKind ToCompletionItemKind(this string symbolType)
		{
			// "ErrorType" and "Submission" also map to None, so a None result does not tell an
			// unknown name apart from these two.
			return symbolType switch
			{
				"Alias" => CompletionItemKind.Keyword,
				"ArrayType" => CompletionItemKind.Variable,
				"Assembly" => CompletionItemKind.Module,
				"DynamicType" => CompletionItemKind.Variable,
				"ErrorType" => CompletionItemKind.None,
				"Event" => CompletionItemKind.Event,
				"Field" => CompletionItemKind.Field,
				"Label" => CompletionItemKind.Text,
				"Local" => CompletionItemKind.LocalResource,
				"Method" => CompletionItemKind.Method,
				"NetModule" => CompletionItemKind.Module,
				"NamedType" => CompletionItemKind.Class,
				"Namespace" => CompletionItemKind.Namespace,
				"Parameter" => CompletionItemKind.Variable,
				"PointerType" => CompletionItemKind.Keyword,
				"Property" => CompletionItemKind.Property,
				"RangeVariable" => CompletionItemKind.Field,
				"TypeParameter" => CompletionItemKind.TypeParameter,
				"Preprocessing" => CompletionItemKind.Keyword,
				"Discard" => CompletionItemKind.Text,
				"FunctionPointerType" => CompletionItemKind.Struct,
				"Unknown" => CompletionItemKind.Text,
				"Array"=> CompletionItemKind.Class,
				"Class"=> CompletionItemKind.Class,
				"Delegate"=> CompletionItemKind.Delegate,
				"Dynamic"=> CompletionItemKind.Variable,
				"Enum"=> CompletionItemKind.Enum,
				"Error"=> CompletionItemKind.Text,
				"Interface"=> CompletionItemKind.Interface,
				"Module"=> CompletionItemKind.Module,
				"Pointer"=> CompletionItemKind.SystemResource,
				"Struct"=> CompletionItemKind.Struct,
				"Structure"=> CompletionItemKind.Struct,
				"Submission"=> CompletionItemKind.None,
				"FunctionPointer"=> CompletionItemKind.Struct,
				_=> CompletionItemKind.None

			};
		}
	}
}
