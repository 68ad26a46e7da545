// Does the editor's part: owns the pipe, starts the XAML language server on it, loads
// examples/Sample's app project, opens its MainPage.xaml and prints the completions at the line
// and character given on the command line (both zero-based, as in the LSP).
// Usage: dotnet run --project examples/LanguageServerClient -- <repository root> <line> <character>
using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using StreamJsonRpc;

var root = Path.GetFullPath(args[0]);
var app = Path.Combine(root, "examples", "Sample", "Sample.App");
var pipeName = Guid.NewGuid().ToString();

using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
var server = Process.Start("dotnet", $"\"{Path.Combine(root, "src", "Uno.LanguageServer", "bin", "Debug", "net10.0", "Uno.LanguageServer.dll")}\" --pipe={pipeName} \"--basePath={root}\"");
await pipe.WaitForConnectionAsync();

var rpc = new JsonRpc(pipe);
rpc.AddLocalRpcMethod("reportEvent", (string eventName, object? payload) => Console.WriteLine($"reportEvent {eventName}"));
rpc.StartListening();

await rpc.InvokeWithParameterObjectAsync<InitializeResult>("initialize", new InitializeParams { ProcessId = Environment.ProcessId, RootUri = FileUri(app) });
await rpc.InvokeWithParameterObjectAsync("changeProject", new { projectPath = Path.Combine(app, "Sample.App.csproj"), targetFramework = "" });

var document = FileUri(Path.Combine(app, "MainPage.xaml"));
await rpc.NotifyWithParameterObjectAsync("textDocument/didOpen", new DidOpenTextDocumentParams
{
	TextDocument = new TextDocumentItem { Uri = document, LanguageId = "xaml", Version = 1, Text = File.ReadAllText(document.LocalPath) }
});

var items = await rpc.InvokeWithParameterObjectAsync<CompletionItem[]>("textDocument/completion", new CompletionParams
{
	TextDocument = new TextDocumentIdentifier { Uri = document },
	Position = new Position { Line = int.Parse(args[1]), Character = int.Parse(args[2]) }
});
foreach (var item in items)
{
	Console.WriteLine(item.Label);
}

await rpc.InvokeAsync<object?>("shutdown");
await rpc.NotifyAsync("exit");
await server.WaitForExitAsync();

// Built from the absolute form, so that the JSON carries "file:///…" as editors send it.
static Uri FileUri(string path) => new(new Uri(path).AbsoluteUri);
