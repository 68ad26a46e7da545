/*
 * Starts the language server as a child dotnet process, connects to it over a named pipe the test
 * creates, talks JSON-RPC to it and checks completion labels for XAML placed in a fixed page.
 * ServerFixture is shared by ServerTests: InitializeAsync copies the sample, starts and
 * initializes the server, then points it at the app project, and DisposeAsync sends shutdown, then
 * exit, and deletes the copy. LifecycleTests start their own servers to cover the time before a
 * project loads, a failed load, and whether every spawned process ends. They find child processes
 * through the Linux /proc file system.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using StreamJsonRpc;
using Xunit;
using static Uno.LSP.Tests.XmlDocumentTests;

namespace Uno.LSP.Tests;

/// <summary>
/// The language server process on a pipe that the test owns, as the editor starts it, with the real
/// Roslyn host on a copy of examples/Sample.
/// </summary>
public sealed class ServerFixture : ReportedEvents, IAsyncLifetime
{
	/// <summary>
	/// InitializeAsync assigns these before any test runs, so the null! initializers are never
	/// read.
	/// </summary>
	public string Sample = null!;
	public Process Process = null!;
	public JsonRpc Rpc = null!;

	/// <summary>
	/// The pipe exists before the process starts, so the server always connects to a name that is
	/// already open. A GUID name keeps concurrent servers apart. The target receives calls from the
	/// server, and null means none are handled. The initialize reply must announce full sync,
	/// because didChange in the tests sends the whole text.
	/// </summary>
	public static async Task<(Process, JsonRpc)> StartAsync(object? target, string root, string? basePath = null)
	{
		var name = Guid.NewGuid().ToString();
		var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		// The paths are quoted so spaces inside them survive argument splitting.
		var process = Process.Start("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Uno.LanguageServer.dll")}\" --pipe={name} \"--basePath={basePath ?? SampleCopy.Root}\"")!;
		await pipe.WaitForConnectionAsync();
		var rpc = JsonRpc.Attach(pipe, target);
		var result = await rpc.InvokeWithParameterObjectAsync<InitializeResult>("initialize", new { processId = Environment.ProcessId, rootUri = Uri(root) });
		Assert.Equal(TextDocumentSyncKind.Full, result.Capabilities.TextDocumentSync!.Change);
		return (process, rpc);
	}

	public static string Uri(string path) => new Uri(path).AbsoluteUri;

	public async Task InitializeAsync()
	{
		Sample = await SampleCopy.CreateAsync();
		(Process, Rpc) = await StartAsync(this, Sample);
		// Awaited, so tests that expect types from the project run only after the server has
		// answered.
		await Rpc.InvokeWithParameterObjectAsync("changeProject", new { projectPath = Path.Combine(Sample, "Sample.App", "Sample.App.csproj"), targetFramework = "" });
	}

	/// <summary>
	/// The first '|' marks the caret and is removed; "&lt;Pa|\n" gives the text "&lt;Pa\n" with
	/// caret 3. Page adds no '|', so the marker always comes from the body. Each call opens a new
	/// document under a GUID URI, so earlier calls never share text with it.
	/// </summary>
	public static async Task<string[]> CompleteAsync(JsonRpc rpc, string textWithCaret, string languageId = "xaml")
	{
		var caret = textWithCaret.IndexOf('|');
		var text = textWithCaret.Remove(caret, 1);
		var uri = $"file:///{Guid.NewGuid()}.xaml";
		await rpc.NotifyWithParameterObjectAsync("textDocument/didOpen", new { textDocument = new { uri, languageId, version = 1, text } });
		return await CompletionAsync(rpc, uri, At(text, caret));
	}

	public static async Task<string[]> CompletionAsync(JsonRpc rpc, string uri, Position position)
	{
		// Only the labels are kept, in the server's order, which the Completion theory compares
		// exactly.
		var items = await rpc.InvokeWithParameterObjectAsync<CompletionItem[]>("textDocument/completion", new { textDocument = new { uri }, position });
		return items.Select(i => i.Label).ToArray();
	}

	public async Task DisposeAsync()
	{
		// Shutdown is an awaited request and exit a notification sent after it. The process then
		// gets 30 seconds before WaitAsync throws a timeout.
		await Rpc.InvokeAsync<object?>("shutdown");
		await Rpc.NotifyAsync("exit");
		await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
		// The copy is deleted only after the process has exited.
		Directory.Delete(Sample, true);
	}
}

public class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
	/// <summary>
	/// Labels are joined with commas, so order matters. An empty string expects no items at all, as
	/// with a caret outside the closing quote.
	/// </summary>
	[Theory]
	[InlineData("<Pa|\n", "Panel")]
	[InlineData("<controls:Pa|nel />", "Panel")]
	[InlineData("<local:|\n", "MainPage")]
	[InlineData("<Panel |/>", "IsActive,Orientation,Title,Loaded")]
	[InlineData("<Panel.|\n", "IsActive,Orientation,Title")]
	[InlineData("<controls:Panel.|\n", "IsActive,Orientation,Title")]
	[InlineData("<Panel Orientation=\"|\" />", "Horizontal,Vertical")]
	[InlineData("<Panel IsActive=\"|\" />", "True,False")]
	[InlineData("<Panel Loaded=\"|\" />", "OnLoaded")]
	[InlineData("<Panel Title=\"{x:Bind Mode=|}\" />", "OneTime,OneWay,TwoWay")]
	[InlineData("<Panel Title=\"{x:Bind Greeting}\"| />", "")]
	[InlineData("<Panel Grid.| />", "Row")]
	public async Task Completion(string body, string labels)
		=> Assert.Equal(labels, string.Join(",", await ServerFixture.CompleteAsync(server.Rpc, Page(body))));

	[Fact]
	public async Task Completion_OfAnXmlnsValue_GivesCommonAndProjectNamespaces()
	{
		// The xmlns value should offer the presentation namespace and a using: entry for each
		// project's namespace.
		var labels = await ServerFixture.CompleteAsync(server.Rpc, Page("<Grid xmlns:foo=\"|\" />"));
		Assert.Contains(Presentation, labels);
		Assert.Contains("using:Sample.App", labels);
		Assert.Contains("using:Sample.Controls", labels);
	}

	[Theory]
	[InlineData("Panel")]
	[InlineData("controls:Panel")]
	public async Task Completion_OfAnXBindPath_GivesTheDocumentClassMembers(string tag)
	{
		// The doubled braces give a literal "{x:Bind |}".
		var labels = await ServerFixture.CompleteAsync(server.Rpc, Page($"<{tag} Title=\"{{x:Bind |}}\" />"));
		Assert.Contains("Greeting", labels);
		Assert.Contains("Counter", labels);
	}

	[Fact]
	public async Task Completion_AnswersFromTheChangedText_AndNotForOtherLanguages()
	{
		var uri = ServerFixture.Uri(Path.Combine(server.Sample, "Changed.xaml"));
		var text = Page("<Panel IsActive=\"\" />");
		// The document opens with Title, and the change replaces the whole text with the IsActive
		// version. True and False therefore appear only if the server answers from the changed
		// text.
		await server.Rpc.NotifyWithParameterObjectAsync("textDocument/didOpen", new { textDocument = new { uri, languageId = "xaml", version = 1, text = text.Replace("IsActive", "Title") } });
		await server.Rpc.NotifyWithParameterObjectAsync("textDocument/didChange", new { textDocument = new { uri, version = 2 }, contentChanges = new[] { new { text } } });
		// IsActive=" is 10 characters long, so the caret falls just inside the empty quotes.
		Assert.Equal(["True", "False"], await ServerFixture.CompletionAsync(server.Rpc, uri, At(text, text.IndexOf("IsActive=\"") + 10)));

		// The same XAML opened with the "xml" language id must get no items.
		Assert.Empty(await ServerFixture.CompleteAsync(server.Rpc, Page("<Pa|\n"), "xml"));
	}

	[Fact]
	public async Task EditingASourceFile_ReportsTheCompile_AndOffersTheNewMember()
	{
		await server.AddMemberToMainPageAsync(server.Sample);

		// The x:Bind path completion must now include the member named Added.
		Assert.Contains("Added", await ServerFixture.CompleteAsync(server.Rpc, Page("<Panel Title=\"{x:Bind |}\" />")));
	}
}

public class LifecycleTests
{
	/// <summary>
	/// Each thread directory under /proc/&lt;pid&gt;/task has a "children" file of space-separated
	/// pids. The results are merged across threads and parsed to ints.
	/// </summary>
	static IEnumerable<int> Children(int pid)
		=> Directory.GetDirectories($"/proc/{pid}/task").SelectMany(t => File.ReadAllText(Path.Combine(t, "children")).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Select(int.Parse);

	/// <summary>
	/// A process counts as ended when its stat file is gone or its state is Z (zombie). The split
	/// is on ") " because the command name in parentheses can hold spaces. "12 (dotnet) S 1" yields
	/// "S 1", which is not ended.
	/// </summary>
	static bool Ended(int pid)
		=> !File.Exists($"/proc/{pid}/stat") || File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1].StartsWith('Z');

	static Task ChangeProjectAsync(JsonRpc rpc, string projectPath)
		=> rpc.InvokeWithParameterObjectAsync("changeProject", new { projectPath, targetFramework = "" });

	[Fact]
	public async Task BeforeAProject_NothingIsOffered_AFailedLoadCanBeRetried_OpenDocumentsFollowTheProject_AndExitEndsTheProcesses()
	{
		var sample = await SampleCopy.CreateAsync();
		var app = Path.Combine(sample, "Sample.App", "Sample.App.csproj");
		var (process, rpc) = await ServerFixture.StartAsync(null, sample);
		// The caret goes right after "Pa", two characters past the found index.
		var text = Page("<controls:Pa\n");
		var uri = ServerFixture.Uri(Path.Combine(sample, "Open.xaml"));
		await rpc.NotifyWithParameterObjectAsync("textDocument/didOpen", new { textDocument = new { uri, languageId = "xaml", version = 1, text } });
		var caret = At(text, text.IndexOf("Pa\n") + 2);
		// No project has been loaded yet, so completion gives nothing.
		Assert.Empty(await ServerFixture.CompletionAsync(rpc, uri, caret));

		// Hiding the project file makes changeProject fail, and exactly one child process remains
		// after the failure.
		File.Move(app, app + ".away");
		await Assert.ThrowsAsync<RemoteInvocationException>(() => ChangeProjectAsync(rpc, app));
		Assert.Single(Children(process.Id));

		// The same project once it is there, then another project: the open document goes along.
		File.Move(app + ".away", app);
		await ChangeProjectAsync(rpc, app);
		Assert.Equal(["Panel"], await ServerFixture.CompletionAsync(rpc, uri, caret));
		await ChangeProjectAsync(rpc, Path.Combine(sample, "Sample.Controls", "Sample.Controls.csproj"));
		Assert.Equal(["Panel"], await ServerFixture.CompletionAsync(rpc, uri, caret));
		// The child pids are captured before shutdown so they can be checked once the server is
		// gone.
		var hosts = Children(process.Id).ToArray();

		Assert.Null(await rpc.InvokeAsync<object?>("shutdown"));
		await rpc.NotifyAsync("exit");
		await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
		// Children may outlive the server, so this polls up to 300 × 100 ms, which is 30 seconds.
		for (var i = 0; i < 300 && !hosts.All(Ended); i++)
		{
			await Task.Delay(100);
		}
		Assert.True(hosts.All(Ended));
		Directory.Delete(sample, true);
	}

	[Fact]
	public async Task AHostThatEndsBeforeOpeningItsPipe_FailsTheProjectChange()
	{
		// A fresh base path that also serves as the root. The host DLL path under it holds plain
		// text, so no host can load from it.
		var basePath = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid());
		var dll = Path.Combine(basePath, "bin", "roslynhost", "net10.0", "Uno.LSP.Roslyn.Host.dll");
		Directory.CreateDirectory(Path.GetDirectoryName(dll)!);
		File.WriteAllText(dll, "not an assembly");
		var (process, rpc) = await ServerFixture.StartAsync(null, basePath, basePath);

		// The 30-second limit turns a hang into a TimeoutException, which fails the ThrowsAsync
		// check.
		await Assert.ThrowsAsync<RemoteInvocationException>(() => ChangeProjectAsync(rpc, Path.Combine(basePath, "App.csproj")).WaitAsync(TimeSpan.FromSeconds(30)));

		// Only exit is sent here, without shutdown, and the process must still end within 30
		// seconds.
		await rpc.NotifyAsync("exit");
		await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
		Directory.Delete(basePath, true);
	}
}
