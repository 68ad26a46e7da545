/*
 * Speaks the LSP over JSON-RPC on a pair of streams. The constructor starts listening at once, and
 * initialize then builds the Workspace for the editor's root folder and answers with the
 * capabilities. Every later request is forwarded to that Workspace, so the document, completion
 * and project handlers depend on initialize having come first. Workspace events go out to the
 * editor as reportEvent notifications, and exit disposes both the Workspace and the connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using StreamJsonRpc;

namespace Uno.LanguageServer
{
    /// <summary>
    /// The LSP connection to the editor: hands documents and completions to the Workspace, and the
    /// Roslyn host's events back to the editor.
    /// </summary>
    internal class Server
    {
        private readonly IServiceProvider _services;
        private readonly string _basePath;
        private readonly JsonRpc _rpc;
        /// <summary>
        /// Null until initialize runs; the handlers that dereference it with ! assume it has.
        /// </summary>
        private Workspace? _workspace;

        public event EventHandler? Disconnected;

        public Server(IServiceProvider services, Stream sender, Stream reader, string basePath, TraceSource? trace)
        {
            _services = services;
            _basePath = basePath;
            // JsonRpc takes the stream it writes to first and the one it reads from second,
            // matching the sender and reader parameters.
            _rpc = new JsonRpc(sender, reader);
            // Disconnected is for LanguageServerHost, not a notification to the editor.
            _rpc.AddLocalRpcTarget(this, new JsonRpcTargetOptions { NotifyClientOfEvents = false });
            if (trace is not null)
            {
                _rpc.TraceSource = trace;
            }
            // Raises Disconnected with this Server as sender and empty arguments when the
            // connection ends.
            _rpc.Disconnected += (s, e) => Disconnected?.Invoke(this, EventArgs.Empty);
            // Called last: by default StreamJsonRpc refuses new targets once listening has
            // started, and a message that arrived earlier would find no handler.
            _rpc.StartListening();
        }

        [JsonRpcMethod("initialize", UseSingleObjectParameterDeserialization = true)]
        public async Task<InitializeResult> InitializeAsync(InitializeParams parameter)
        {
            // The root folder is RootUri's local path when the editor sends a URI, else RootPath;
            // if both are missing, the Workspace gets null.
            _workspace = new Workspace(_services, parameter.RootUri?.LocalPath ?? parameter.RootPath, _basePath);
            // The notification task is discarded, so the Workspace's event returns without waiting
            // for the editor.
            _workspace.EventReceived += (eventName, payload) => _ = _rpc.NotifyAsync("reportEvent", eventName, payload);
            // The result, and with it the capabilities, goes out only once the Workspace has
            // finished initializing.
            await _workspace.InitializeAsync();

            return new InitializeResult
            {
                Capabilities = new ServerCapabilities
                {
                    // Whole-document sync: the Workspace takes the first change as the new text.
                    TextDocumentSync = new TextDocumentSyncOptions { OpenClose = true, Change = TextDocumentSyncKind.Full },
                    CompletionProvider = new CompletionOptions { TriggerCharacters = ["<", ".", ":", " ", "\"", "=", "{"] }
                }
            };
        }

        [JsonRpcMethod("textDocument/didOpen", UseSingleObjectParameterDeserialization = true)]
        public Task OnTextDocumentOpenedAsync(DidOpenTextDocumentParams parameter)
            => _workspace!.OnTextDocumentOpenedAsync(parameter);

        [JsonRpcMethod("textDocument/didChange", UseSingleObjectParameterDeserialization = true)]
        public Task OnTextDocumentChangedAsync(DidChangeTextDocumentParams parameter)
            => _workspace!.OnTextDocumentChangedAsync(parameter);

        [JsonRpcMethod("textDocument/completion", UseSingleObjectParameterDeserialization = true)]
        public Task<CompletionItem[]?> OnTextDocumentCompletionAsync(CompletionParams parameter)
            => _workspace!.OnTextDocumentCompletionAsync(parameter);

        [JsonRpcMethod("changeProject")]
        public Task ChangeProjectAsync(string projectPath, string targetFramework)
            => _workspace!.ChangeProjectAsync(projectPath, targetFramework);

        /// <summary>
        /// Answers shutdown with a null result and leaves everything running; disposal waits for
        /// exit.
        /// </summary>
        [JsonRpcMethod("shutdown")]
        public object? Shutdown()
            => null;

        [JsonRpcMethod("exit")]
        public void Exit()
        {
            // The ?. covers an exit that arrives without any initialize before it.
            _workspace?.Dispose();
            _rpc.Dispose();
        }
    }
}
