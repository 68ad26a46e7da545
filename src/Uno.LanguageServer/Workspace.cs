/*
 * Manages a separate Roslyn host process for the language server and forwards XAML document events
 * to it. ChangeProjectAsync runs under an async lock that the project and document methods share.
 * It tells any previous host to exit, starts a new dotnet process, connects to it over a named
 * pipe with JSON-RPC, and builds a Worker that loads the project in that host. Document opens that
 * arrive before a Worker exists are queued and replayed once the project loads. Changes and
 * completions that arrive without a Worker are only logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using StreamJsonRpc;
using Uno.LSP.Completion;
using Uno.LSP.Roslyn.Messages;
using Uno.Threading;

namespace Uno.LanguageServer
{
	internal class Workspace : ILanguageServer
	{

		private readonly IServiceProvider _serviceProvider;
		private readonly ILogger _logger;
		private readonly IConfiguration _configuration;
		private readonly string _rootPath;
		private readonly string _extensionBasePath;
		/// <summary>
		/// Serializes project changes and document events, so none of them runs while the host is
		/// being replaced.
		/// </summary>
		private readonly AsyncLock _lock = new AsyncLock();
		private JsonRpc? _rpc;
		private IRoslynServer? _roslynServer;
		/// <summary>
		/// Holds open requests received while no Worker exists, plus the documents carried over
		/// from a replaced Worker. The queue is drained after the next successful project load.
		/// </summary>
		private Queue<DidOpenTextDocumentParams> _pendingOpenDocuments = new();
		private Worker? _worker;
		private NamedPipeClientStream? _pipe;
		/// <summary>
		/// Path of the loaded project. A ChangeProjectAsync call with this same path does nothing.
		/// </summary>
		private string? _currentProjectPath;
		private Process? _process;

		/// <summary>
		/// Raised for each reportEvent call the host makes over JSON-RPC.
		/// </summary>
		public event Action<string, object?>? EventReceived;

		public Workspace(IServiceProvider serviceProvider, string? rootPath, string extensionBasePath)
		{
			_serviceProvider = serviceProvider;
			_configuration = serviceProvider.GetRequiredService<IConfiguration>();

			_rootPath = rootPath ?? "";
			_extensionBasePath = extensionBasePath;

			_logger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<Workspace>();

			// An empty root only logs a message. The workspace is still built, with _rootPath set
			// to "".
			if (string.IsNullOrWhiteSpace(rootPath))
			{
				_logger.LogInformation("Not working in a folder, skipping initialization");
			}

			_logger.LogTrace($"{nameof(Workspace)}({rootPath})");
		}

		internal Process? ServerProcess => _process;
		/// <summary>
		/// Takes the lock and releases it at once, so the task completes only after any operation
		/// holding the lock has finished.
		/// </summary>
		public async Task InitializeAsync()
		{
			using (await _lock.LockAsync(CancellationToken.None))
			{
			}
		}

		internal async Task ChangeProjectAsync(string projectPath, string targetFramework)
		{
			_logger.LogTrace($"{nameof(ChangeProjectAsync)}({projectPath})");

			using (await _lock.LockAsync(CancellationToken.None))
			{
				// An empty path is ignored, leaving the current host and Worker in place.
				if (!string.IsNullOrEmpty(projectPath))
				{
					if (_currentProjectPath != projectPath)
					{

						if (_worker != null)
						{
							// Disposing the old worker tells its host to exit before a new host
							// process is started; its open documents, with their current text, wait
							// for the new worker.
							_worker.Dispose();
							foreach (var (uri, document) in _worker._documents)
							{
								_pendingOpenDocuments.Enqueue(new DidOpenTextDocumentParams { TextDocument = new TextDocumentItem { Uri = uri, LanguageId = "xaml", Text = document.Text } });
							}
							_worker = null;
						}
						// Before starting the new host, this releases the previous connection and
						// waits for the old process to exit.
						_roslynServer = await this.CreateRoslynServerAsync();

						_worker = new Worker(_serviceProvider, _roslynServer!, this);
						await _worker.InitializeAsync(projectPath, targetFramework);
						// The path is recorded once the project is loaded, so if startup throws, a
						// retry with the same path starts again.
						_currentProjectPath = projectPath;

						// Replays queued opens in arrival order. If project loading threw above,
						// this point is never reached and the queue stays intact for the next
						// attempt.
						foreach (var p in _pendingOpenDocuments)
						{
							await _worker.OnTextDocumentOpenedAsync(p);
						}
						_pendingOpenDocuments.Clear();
					}
				}
			}
		}

		[JsonRpcMethod("reportEvent")]
		public void ReportEvent(string eventName, object? payload)
			=> EventReceived?.Invoke(eventName, payload);

		internal async Task OnTextDocumentOpenedAsync(DidOpenTextDocumentParams parameter)
		{
			using (await _lock.LockAsync(CancellationToken.None))
			{
				if (_worker is not null)
				{
					await _worker.OnTextDocumentOpenedAsync(parameter);
				}
				else
				{
					// Kept until ChangeProjectAsync creates a Worker and replays it.
					_pendingOpenDocuments.Enqueue(parameter);
				}
			}
		}

		internal async Task OnTextDocumentChangedAsync(DidChangeTextDocumentParams parameter)
		{
			using (await _lock.LockAsync(CancellationToken.None))
			{
				if (_worker is not null)
				{
					await _worker.OnTextDocumentChangedAsync(parameter);
				}
				else
				{
					// The change is lost. A queued open still holds only the text sent when the
					// document was opened.
					_logger.LogWarning($"No Roslyn worker is available");
				}
			}
		}

		internal async Task<CompletionItem[]?> OnTextDocumentCompletionAsync(CompletionParams parameter)
		{
			using (await _lock.LockAsync(CancellationToken.None))
			{
				if (_worker is not null)
				{
					return await _worker.OnTextDocumentCompletionAsync(parameter);
				}
				else
				{
					_logger.LogWarning($"No Roslyn worker is available");
					// An empty array rather than null, so the client receives an empty completion
					// list.
					return new CompletionItem[0];
				}
			}
		}

		/// <summary>
		/// Does not take the lock. It asks the host to exit through the Worker, then closes the
		/// pipe and waits for the process.
		/// </summary>
		public void Dispose()
		{
			if (_worker != null)
			{
				_worker.Dispose();
			}
			ReleaseHost();
		}

		/// <summary>
		/// Closes the connection to the host, which was told to exit, waits for its process and
		/// releases it. Exit and the host's stop both dispose the workspace, so a second call finds
		/// no process to wait for.
		/// </summary>
		private void ReleaseHost()
		{
			_rpc?.Dispose();
			_pipe?.Dispose();
			// Blocks until the host process ends, with no timeout.
			_process?.WaitForExit();
			_process?.Dispose();
			_process = null;
		}

		private async Task<IRoslynServer> CreateRoslynServerAsync()
		{
			var info = new ProcessStartInfo();
			info.UseShellExecute = false;

			info.FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "dotnet.exe" : "dotnet";

			// The running runtime's major version picks the host build folder, for example 9 gives
			// "net9.0". Any other version throws before a process is started.
			var ver = typeof(object).Assembly.GetName().Version?.Major;

			var netver = ver switch { 8 => "net8.0", 9 => "net9.0", 10 => "net10.0", 11 => "net11.0", _ => throw new NotSupportedException($"This version of the .NET runtime is not supported (.NET {ver})") };
			// Checked in order: a Debug build and a Release build four directories above the
			// current directory, then the copy under the extension's base path. The first file
			// that exists is used.
			var paths = new[]
			{
				Path.Combine(["..","..","..","..", "Uno.LSP.Roslyn.Host", "bin", "Debug", netver, "Uno.LSP.Roslyn.Host.dll"]),
				Path.Combine(["..", "..", "..", "..", "Uno.LSP.Roslyn.Host", "bin", "Release", netver, "Uno.LSP.Roslyn.Host.dll"]),
				Path.Combine([_extensionBasePath, "bin", "roslynhost", netver, "Uno.LSP.Roslyn.Host.dll"])
			};

			// A new GUID names the pipe and is passed to the host as --pipe, so both sides open
			// the same name.
			var guid = Guid.NewGuid();
			if (paths.FirstOrDefault(File.Exists) is { } fullPath)
			{
				fullPath = Path.GetFullPath(fullPath);
				// The logLevel configuration value is passed through as read. If that value is
				// missing, the argument is left empty.
				info.Arguments = $"\"{fullPath}\" \"--pipe={guid}\" --logLevel={_configuration["logLevel"]}";
				info.WorkingDirectory = Path.GetDirectoryName(fullPath);
				_logger.LogInformation($"Starting the Roslyn host {fullPath} on {RuntimeInformation.FrameworkDescription}");
			}
			else
			{
				throw new InvalidOperationException($"Unable to find Uno.LSP.Roslyn.Host.dll in known paths ({Environment.CurrentDirectory})");
			}

			// Releases any previous host before a new process replaces _process.
			ReleaseHost();
			StartProcess(info, paths, guid);

			_pipe = new NamedPipeClientStream(
				".",
				guid.ToString(),
				PipeDirection.InOut,
				PipeOptions.Asynchronous | PipeOptions.WriteThrough);

			_logger.LogTrace("Connecting to Roslyn Host...");
			// Waits with no timeout, until the host opens the pipe or exits first.
			using (var hostExited = new CancellationTokenSource())
			{
				var connecting = _pipe.ConnectAsync(hostExited.Token);
				// If the process exits before the connection completes, the pending connect is
				// cancelled, and the error reports the host's exit code.
				if (await Task.WhenAny(connecting, _process!.WaitForExitAsync()) != connecting)
				{
					hostExited.Cancel();
					throw new InvalidOperationException($"The Roslyn host exited ({_process.ExitCode}) before opening its pipe");
				}
				await connecting;
			}
			_logger.LogTrace("Connected to Roslyn Host");

			// The workspace is registered as a local target so the host can call reportEvent, and
			// the attached proxy forwards IRoslynServer calls to the host. Listening starts only
			// after both are set up.
			_rpc = new JsonRpc(_pipe);
			_rpc.AddLocalRpcTarget<ILanguageServer>(this, null);
			_roslynServer = _rpc.Attach<IRoslynServer>();
			_rpc.StartListening();

			return _roslynServer;
		}

		private void StartProcess(ProcessStartInfo info, string[] paths, Guid pipeGuid)
		{
			_logger.LogTrace($"Starting process {info.FileName} {info.Arguments}");
			// Process.Start returns null when no new process was started, and that case throws
			// here.
			if ((_process = Process.Start(info)) is null)
			{
				throw new InvalidOperationException("Failed to start roslyn host");
			}
		}

		/// <summary>
		/// Holds the state tied to one host: the open XAML documents and the ordered completion
		/// providers.
		/// </summary>
		private class Worker
		{
			private readonly IServiceProvider _serviceProvider;
			private readonly IRoslynServer _server;
			private readonly Workspace _parent;
			private readonly ILogger<Worker> _logger;
			private readonly ICompletionProvider[] _completionProviders;
			/// <summary>
			/// Internal so that ChangeProjectAsync can carry these documents over to the next
			/// Worker.
			/// </summary>
			internal Dictionary<Uri, OpenedDocument> _documents = new();

			public Worker(IServiceProvider serviceProvider, IRoslynServer server, Workspace parent)
			{
				_serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
				_server = server ?? throw new ArgumentNullException(nameof(server));
				_parent = parent ?? throw new ArgumentNullException(nameof(parent));
				_logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<Worker>();

				// Providers are sorted by ascending Order, and completion asks them in that order.
				_completionProviders = serviceProvider.GetServices<ICompletionProvider>().OrderBy(p => p.Order).ToArray();
			}

			internal async Task OnTextDocumentOpenedAsync(DidOpenTextDocumentParams parameter)
			{
				// Documents with any other language id are not stored, so later changes and
				// completions for them find nothing.
				if (parameter.TextDocument.LanguageId == "xaml")
				{
					_logger.LogDebug($"Document [{parameter.TextDocument.Uri}] opened");

					// Opening the same URI again replaces the stored document.
					_documents[parameter.TextDocument.Uri] = new OpenedDocument(parameter.TextDocument);
				}
			}

			internal async Task OnTextDocumentChangedAsync(DidChangeTextDocumentParams parameter)
			{
				if (_documents.TryGetValue(parameter.TextDocument.Uri, out var document))
				{
					// Only the first content change is used, and it is treated as the whole new
					// document text.
					document.Text = parameter.ContentChanges[0].Text;
					document.Refresh();
				}
			}

			internal async Task<CompletionItem[]?> OnTextDocumentCompletionAsync(CompletionParams parameter)
			{
				if (_server != null && _documents.TryGetValue(parameter.TextDocument.Uri, out var document))
				{
					var context = new TextCompletionContext(parameter, document, _server);
					foreach (var provider in _completionProviders)
					{
						// A provider that returns null passes to the next one. An empty array
						// still ends the search.
						if (await provider.TryGetCompletionItemsAsync(context) is { } items)
						{
							return items;
						}
					}
				}

				// An unknown document, or no provider with items, gives an empty list.
				return [];
			}

			public void Dispose()
				=> _server.Exit();

			internal async Task InitializeAsync(string projectPath, string targetFramework)
			{
				_logger.LogTrace($"Initializing [{projectPath}, {targetFramework}]");
				if (!string.IsNullOrEmpty(projectPath))
				{
					// The host loads the project. A false Result becomes an exception carrying the
					// host's message, which ChangeProjectAsync lets propagate.
					var ret = await _server.InitializeAsync(new Uno.LSP.Roslyn.Messages.InitializeParams { ProjectPath = projectPath, TargetFramework = targetFramework });
					if (!ret.Result)
					{
						throw new InvalidOperationException(ret.Exception);
					}
				}
				else
				{
					throw new InvalidOperationException("No project file provided");
				}

			}
		}
	}
}
