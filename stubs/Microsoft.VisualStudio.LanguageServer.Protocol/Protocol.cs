// Stand-in for the Language Server Protocol types package, which no registry here serves: only the
// messages that the XAML language server reads and writes, with the JSON names and numbers of the
// LSP specification. Optional members that are null are left out of the JSON.
using System.Runtime.Serialization;

namespace Microsoft.VisualStudio.LanguageServer.Protocol;

/// <summary>
/// The LSP's CompletionItemKind numbers; kinds the LSP lacks take the number of the nearest LSP kind.
/// </summary>
public enum CompletionItemKind
{
	None = 1,
	Text = 1,
	Method = 2,
	Delegate = 3,
	Field = 5,
	Variable = 6,
	Class = 7,
	TypeDefinition = 7,
	Interface = 8,
	Module = 9,
	Namespace = 9,
	Property = 10,
	Value = 12,
	Enum = 13,
	Keyword = 14,
	LocalResource = 17,
	SystemResource = 17,
	Struct = 22,
	Event = 23,
	TypeParameter = 25,
}

public enum TextDocumentSyncKind
{
	/// <summary>
	/// Only Full exists in this stub; the LSP also defines None as 0 and Incremental as 2.
	/// </summary>
	Full = 1,
}

/// <summary>
/// Carries only label, kind, preselect, insertText and commitCharacters, while the LSP's
/// CompletionItem also has detail, documentation, sortText, filterText, textEdit and more.
/// </summary>
[DataContract]
public class CompletionItem
{
	[DataMember(Name = "label")]
	public string Label { get; set; } = "";

	[DataMember(Name = "kind")]
	public CompletionItemKind Kind { get; set; }

	[DataMember(Name = "preselect", EmitDefaultValue = false)]
	public bool Preselect { get; set; }

	[DataMember(Name = "insertText", EmitDefaultValue = false)]
	public string? InsertText { get; set; }

	[DataMember(Name = "commitCharacters", EmitDefaultValue = false)]
	public string[]? CommitCharacters { get; set; }
}

[DataContract]
public class Position
{
	[DataMember(Name = "line")]
	public int Line { get; set; }

	[DataMember(Name = "character")]
	public int Character { get; set; }
}

[DataContract]
public class TextDocumentIdentifier
{
	[DataMember(Name = "uri")]
	public Uri Uri { get; set; } = null!;
}

[DataContract]
public class VersionedTextDocumentIdentifier : TextDocumentIdentifier
{
	[DataMember(Name = "version")]
	public int Version { get; set; }
}

[DataContract]
public class TextDocumentItem
{
	[DataMember(Name = "uri")]
	public Uri Uri { get; set; } = null!;

	[DataMember(Name = "languageId")]
	public string LanguageId { get; set; } = "";

	[DataMember(Name = "version")]
	public int Version { get; set; }

	[DataMember(Name = "text")]
	public string Text { get; set; } = "";
}

[DataContract]
public class DidOpenTextDocumentParams
{
	[DataMember(Name = "textDocument")]
	public TextDocumentItem TextDocument { get; set; } = null!;
}

[DataContract]
public class TextDocumentContentChangeEvent
{
	[DataMember(Name = "text")]
	public string Text { get; set; } = "";
}

[DataContract]
public class DidChangeTextDocumentParams
{
	[DataMember(Name = "textDocument")]
	public VersionedTextDocumentIdentifier TextDocument { get; set; } = null!;

	[DataMember(Name = "contentChanges")]
	public TextDocumentContentChangeEvent[] ContentChanges { get; set; } = [];
}

[DataContract]
public class CompletionParams
{
	[DataMember(Name = "textDocument")]
	public TextDocumentIdentifier TextDocument { get; set; } = null!;

	[DataMember(Name = "position")]
	public Position Position { get; set; } = null!;
}

/// <summary>
/// Has members for processId, rootPath and rootUri only; the LSP's initialize request also carries
/// capabilities, initializationOptions and workspaceFolders, which this stub has no place for.
/// </summary>
[DataContract]
public class InitializeParams
{
	[DataMember(Name = "processId", EmitDefaultValue = false)]
	public int? ProcessId { get; set; }

	[DataMember(Name = "rootPath", EmitDefaultValue = false)]
	public string? RootPath { get; set; }

	[DataMember(Name = "rootUri", EmitDefaultValue = false)]
	public Uri? RootUri { get; set; }
}

[DataContract]
public class CompletionOptions
{
	[DataMember(Name = "triggerCharacters", EmitDefaultValue = false)]
	public string[]? TriggerCharacters { get; set; }
}

[DataContract]
public class TextDocumentSyncOptions
{
	[DataMember(Name = "openClose")]
	public bool OpenClose { get; set; }

	[DataMember(Name = "change")]
	public TextDocumentSyncKind Change { get; set; }
}

[DataContract]
public class ServerCapabilities
{
	[DataMember(Name = "textDocumentSync", EmitDefaultValue = false)]
	public TextDocumentSyncOptions? TextDocumentSync { get; set; }

	[DataMember(Name = "completionProvider", EmitDefaultValue = false)]
	public CompletionOptions? CompletionProvider { get; set; }
}

[DataContract]
public class InitializeResult
{
	[DataMember(Name = "capabilities")]
	public ServerCapabilities Capabilities { get; set; } = new();
}
