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
	public string Sample = null!;
	public Process Process = null!;
	public JsonRpc Rpc = null!;

	public static async Task<(Process, JsonRpc)> StartAsync(object? target, string root)
	{
		var name = Guid.NewGuid().ToString();
		var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		var process = Process.Start("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Uno.LanguageServer.dll")}\" --pipe={name} \"--basePath={SampleCopy.Root}\"")!;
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
		await Rpc.InvokeWithParameterObjectAsync("changeProject", new { projectPath = Path.Combine(Sample, "Sample.App", "Sample.App.csproj"), targetFramework = "" });
	}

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
		var items = await rpc.InvokeWithParameterObjectAsync<CompletionItem[]>("textDocument/completion", new { textDocument = new { uri }, position });
		return items.Select(i => i.Label).ToArray();
	}

	public async Task DisposeAsync()
	{
		await Rpc.InvokeAsync<object?>("shutdown");
		await Rpc.NotifyAsync("exit");
		await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
		Directory.Delete(Sample, true);
	}
}

public class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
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
	[InlineData("<Panel Grid.| />", "Row")]
	public async Task Completion(string body, string labels)
		=> Assert.Equal(labels, string.Join(",", await ServerFixture.CompleteAsync(server.Rpc, Page(body))));

	[Fact]
	public async Task Completion_OfAnXmlnsValue_GivesCommonAndProjectNamespaces()
	{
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
		var labels = await ServerFixture.CompleteAsync(server.Rpc, Page($"<{tag} Title=\"{{x:Bind |}}\" />"));
		Assert.Contains("Greeting", labels);
		Assert.Contains("Counter", labels);
	}

	[Fact]
	public async Task Completion_AnswersFromTheChangedText_AndNotForOtherLanguages()
	{
		var uri = ServerFixture.Uri(Path.Combine(server.Sample, "Changed.xaml"));
		var text = Page("<Panel IsActive=\"\" />");
		await server.Rpc.NotifyWithParameterObjectAsync("textDocument/didOpen", new { textDocument = new { uri, languageId = "xaml", version = 1, text = text.Replace("IsActive", "Title") } });
		await server.Rpc.NotifyWithParameterObjectAsync("textDocument/didChange", new { textDocument = new { uri, version = 2 }, contentChanges = new[] { new { text } } });
		Assert.Equal(["True", "False"], await ServerFixture.CompletionAsync(server.Rpc, uri, At(text, text.IndexOf("IsActive=\"") + 10)));

		Assert.Empty(await ServerFixture.CompleteAsync(server.Rpc, Page("<Pa|\n"), "xml"));
	}

	[Fact]
	public async Task EditingASourceFile_ReportsTheCompile_AndOffersTheNewMember()
	{
		await server.AddMemberToMainPageAsync(server.Sample);

		Assert.Contains("Added", await ServerFixture.CompleteAsync(server.Rpc, Page("<Panel Title=\"{x:Bind |}\" />")));
	}
}

public class LifecycleTests
{
	static IEnumerable<int> Children(int pid)
		=> Directory.GetDirectories($"/proc/{pid}/task").SelectMany(t => File.ReadAllText(Path.Combine(t, "children")).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Select(int.Parse);

	static bool Ended(int pid)
		=> !File.Exists($"/proc/{pid}/stat") || File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1].StartsWith('Z');

	[Fact]
	public async Task BeforeAProject_NothingIsOffered_AFailedLoadIsAnError_AndExitEndsBothProcesses()
	{
		var (process, rpc) = await ServerFixture.StartAsync(null, Path.GetTempPath());
		Assert.Empty(await ServerFixture.CompleteAsync(rpc, Page("<Pa|\n")));

		await Assert.ThrowsAsync<RemoteInvocationException>(() => rpc.InvokeWithParameterObjectAsync("changeProject", new { projectPath = Path.Combine(Path.GetTempPath(), "Missing.csproj"), targetFramework = "" }));
		var host = Assert.Single(Children(process.Id));

		Assert.Null(await rpc.InvokeAsync<object?>("shutdown"));
		await rpc.NotifyAsync("exit");
		await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
		for (var i = 0; i < 300 && !Ended(host); i++)
		{
			await Task.Delay(100);
		}
		Assert.True(Ended(host));
	}
}
