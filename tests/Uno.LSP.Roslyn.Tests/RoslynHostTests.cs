/*
 * Runs the built Roslyn host as its own process and drives it over a named pipe through the
 * IRoslynServer proxy. HostFixture starts one host for all tests of the class, adds a Rules.cs of
 * edge cases before the project loads, and on dispose sends exit and deletes the copy. Tests that
 * need another project or their own events start a host with StartHostAsync and stop it
 * themselves. The assertions pin how XAML completion queries map onto C# symbols.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using Uno.LSP.Roslyn.Messages;
using Uno.LSP.Tests;
using Xunit;

namespace Uno.LSP.Roslyn.Tests;

/// <summary>
/// A Roslyn host process, joined as the language server joins it, on a copy of examples/Sample.
/// </summary>
public sealed class HostFixture : ReportedEvents, IAsyncLifetime
{
	/// <summary>
	/// The XML namespace that the sample's assembly attribute maps to Sample.Controls.
	/// </summary>
	public const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
	public string Sample = null!;
	public Process Process = null!;
	public IRoslynServer Server = null!;
	public InitializeReturn Initialized = null!;

	public static async Task<(Process, IRoslynServer)> StartHostAsync(object? target = null)
	{
		var pipe = Guid.NewGuid().ToString();
		// The host dll must already be built under SampleCopy.Root in bin/roslynhost/net10.0; the
		// fresh pipe name is passed to it with --pipe.
		var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(SampleCopy.Root, "bin", "roslynhost", "net10.0", "Uno.LSP.Roslyn.Host.dll")}\" --pipe={pipe}"))!;
		var stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
		await stream.ConnectAsync(30000);
		// target receives the host's calls back, such as its reported events; the proxy turns
		// IRoslynServer calls into requests on the same connection.
		return (process, JsonRpc.Attach(stream, target).Attach<IRoslynServer>());
	}

	public async Task InitializeAsync()
	{
		Sample = await SampleCopy.CreateAsync();
		// Rules' cases that the sample leaves out: a static XProperty without GetX, one shadowed by an
		// instance property, and handlers whose parameters derive from the event's or not.
		File.WriteAllText(Path.Combine(Sample, "Sample.Controls", "Rules.cs"), """
			namespace Sample.Controls;
			public class Canvas
			{
				public static object LeftProperty { get; } = new();
				public static object TopProperty { get; } = new();
				public static object ZProperty { get; } = new();
				public static double GetLeft(object o) => 0;
				public static double GetZ(object o) => 0;
				public int Z { get; set; }
			}
			public class Handlers
			{
				public void Base(object sender, object e) { }
				public void Exact(object sender, System.EventArgs e) { }
				public void Derived(object sender, System.UnhandledExceptionEventArgs e) { }
				public void Parameterless() { }
			}
			""");
		(Process, Server) = await StartHostAsync(this);
		// Rules.cs is written before the host starts, so the first load already sees it; a failed
		// load comes back in Initialized instead of throwing, and the first test checks it.
		Initialized = await Server.InitializeAsync(new InitializeParams { ProjectPath = AppProject("Sample.App.csproj") });
	}

	public string AppProject(string file) => Path.Combine(Sample, "Sample.App", file);

	public async Task DisposeAsync()
	{
		// Exit goes first; the copy is deleted only after the process has ended, within 30
		// seconds.
		Server.Exit();
		await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
		Directory.Delete(Sample, true);
	}
}

public class RoslynHostTests(HostFixture host) : IClassFixture<HostFixture>
{
	static string[] Names(RoslynSymbol[]? symbols) => symbols!.Select(s => s.Name!).ToArray();

	[Fact]
	public async Task Initialize_LoadsTheProject_AndReportsAMissingOne()
	{
		Assert.True(host.Initialized.Result, host.Initialized.Exception);

		// A second host without a callback target; it reports the missing project through Result
		// and Exception instead of failing the call.
		var (process, server) = await HostFixture.StartHostAsync();
		var missing = await server.InitializeAsync(new InitializeParams { ProjectPath = host.AppProject("Missing.csproj") });
		Assert.False(missing.Result);
		Assert.Contains("Missing.csproj", missing.Exception);

		server.Exit();
		await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
	}

	[Fact]
	public async Task FindTypeNameStartingWith_UsesTheXmlnsRegistration()
	{
		// Panel is found under the presentation namespace only through the sample's
		// XmlnsDefinition attribute; Grid fails the prefix.
		var result = await host.Server.FindTypeNameStartingWithAsync(new FindTypeNameStartingWithParams { XmlNs = HostFixture.Presentation, Name = "Pa" });
		Assert.Equal(["Panel"], Names(result.Symbols));
	}

	[Fact]
	public async Task FindNamespacesStartingWith()
	{
		var result = await host.Server.FindNamespacesStartingWithAsync(new FindNamespacesStartingWithParams { Name = "Sample" });
		Assert.Equal(["Sample", "Sample.App", "Sample.Controls"], Names(result.Symbols));
	}

	[Fact]
	public async Task FindTypeMemberNameStartingWith_GivesPropertiesAndEvents()
	{
		var result = await host.Server.FindTypeMemberNameStartingWithAsync(new FindTypeMemberNameStartingWithParams { XmlNs = HostFixture.Presentation, TypeName = "Panel", PropertyName = "" });
		// An empty name lists all members: the properties in name order, not declaration order,
		// then the event Loaded.
		Assert.Equal(["IsActive", "Orientation", "Title", "Loaded"], Names(result.Symbols));
	}

	[Theory]
	[InlineData("Orientation", false, "Horizontal,Vertical")]
	[InlineData("IsActive", false, "True,False")]
	[InlineData("Title", false, "")]
	[InlineData("Loaded", true, "OnLoaded")]
	[InlineData("Loaded", true, "", "Sample.App.Missing")]
	public async Task FindTypeMemberValues(string member, bool isEvent, string values, string documentClassName = "Sample.App.MainPage")
	{
		// The enum gives its members, bool gives True and False, and string gives nothing. The
		// event gives the fitting handlers of the document class, OnLoaded on MainPage, and none
		// for a class that does not exist, with IsEvent still true.
		var result = await host.Server.FindTypeMemberValuesAsync(new FindTypeMemberValuesParams { XmlNs = HostFixture.Presentation, TypeName = "Panel", PropertyName = member, DocumentClassName = documentClassName });
		Assert.Equal(isEvent, result.IsEvent);
		Assert.Equal(values, string.Join(",", Names(result.Symbols)));
	}

	[Fact]
	public async Task FindXBind_OnAProperty_GivesTheDocumentClassMembers()
	{
		// On a property, x:Bind offers the document class's members, here the property Greeting
		// and the field Counter.
		var result = await host.Server.FindXBindAsync(new FindXBindParams { XmlNs = HostFixture.Presentation, TypeName = "Panel", PropertyName = "Title", DocumentClassName = "Sample.App.MainPage" });
		Assert.Contains("Greeting", Names(result.Symbols));
		Assert.Contains("Counter", Names(result.Symbols));
	}

	[Fact]
	public async Task FindXBind_OnAnEvent_MatchesHandlersWhoseParametersTheArgumentsDeriveFrom()
	{
		// Loaded is an EventHandler, so its EventArgs fits Base's object and Exact's EventArgs,
		// and Parameterless takes none; Derived needs UnhandledExceptionEventArgs, which EventArgs
		// is not. Only the set is checked, hence Order().
		var result = await host.Server.FindXBindAsync(new FindXBindParams { XmlNs = HostFixture.Presentation, TypeName = "Panel", PropertyName = "Loaded", DataTypeNs = "Sample.Controls", DataTypeName = "Handlers" });
		Assert.Equal(["Base", "Exact", "Parameterless"], Names(result.Symbols).Order());
	}

	[Fact]
	public async Task FindXBind_TakesTheDataTypeUnderItsWireNames()
	{
		// Sends raw JSON to check the wire names xDataTypeNs and xDataTypeName, which the typed
		// proxy would hide; the data type Panel gives its three properties.
		var rpc = ((IJsonRpcClientProxy)host.Server).JsonRpc;
		var result = await rpc.InvokeAsync<JObject>("findXBind", new JObject { ["xmlns"] = HostFixture.Presentation, ["typeName"] = "Panel", ["propertyName"] = "Title", ["xDataTypeNs"] = "Sample.Controls", ["xDataTypeName"] = "Panel" });
		Assert.Equal(["IsActive", "Orientation", "Title"], result["symbols"]!.Select(s => (string)s["name"]!).Order());
	}

	[Theory]
	[InlineData("Grid", "Row")]
	[InlineData("Canvas", "Left")]
	public async Task FindAttachedProperties_NeedsStaticPropertyAndGetter_AndNoInstanceProperty(string type, string attached)
	{
		// Grid gives Row from RowProperty and GetRow. On Canvas only Left qualifies: TopProperty
		// has no GetTop, and ZProperty has GetZ but is shadowed by the instance property Z.
		var result = await host.Server.FindAttachedPropertiesAsync(new FindAttachedPropertiesParams { XmlNs = HostFixture.Presentation, TypeName = type });
		Assert.Equal([attached], Names(result.Symbols));
	}

	[Fact]
	public async Task EditingASourceFile_Recompiles()
	{
		await host.AddMemberToMainPageAsync(host.Sample);

		var result = await host.Server.FindXBindAsync(new FindXBindParams { XmlNs = HostFixture.Presentation, TypeName = "Panel", PropertyName = "Title", DocumentClassName = "Sample.App.MainPage" });
		Assert.Contains("Added", Names(result.Symbols));
	}

	[Fact]
	public async Task AWatchedFileInAMissingFolder_IsWatchedOnceTheFolderExists()
	{
		var sample = await SampleCopy.CreateAsync();
		var project = Path.Combine(sample, "Sample.App", "Sample.App.csproj");
		// Adds a Compile item for Later/Extra.cs ahead of the first Page element, naming a file
		// whose folder does not exist yet.
		File.WriteAllText(project, File.ReadAllText(project).Replace("<Page ", "<Compile Include=\"Later/Extra.cs\" />\n    <Page "));
		var events = new HostEvents();
		var (process, server) = await HostFixture.StartHostAsync(events);
		Assert.True((await server.InitializeAsync(new InitializeParams { ProjectPath = project })).Result);

		// The folder comes after the host's first try to watch the project, which follows initialize.
		await Task.Delay(3000);
		Directory.CreateDirectory(Path.Combine(sample, "Sample.App", "Later"));
		// The file is written only after the host reports it is waiting for changes again, so the
		// new folder is being watched by then.
		await events.WaitForEventAsync("RoslynServerTarget.CompilationLoop.WaitForChanges");
		File.WriteAllText(Path.Combine(sample, "Sample.App", "Later", "Extra.cs"), "namespace Sample.App; public class Extra { }");
		await events.WaitForEventAsync("RoslynServerTarget.CompilationLoop.CompilationDone");
		var result = await server.FindTypeNameStartingWithAsync(new FindTypeNameStartingWithParams { XmlNs = "Sample.App", Name = "Ex" });
		Assert.Equal(["Extra"], Names(result.Symbols));

		server.Exit();
		await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
		Directory.Delete(sample, true);
	}

	/// <summary>
	/// Its own event collector, so this host's events do not mix with the fixture's.
	/// </summary>
	class HostEvents : ReportedEvents;

	[Fact]
	public void SymbolFilters_KeepPublicInstanceMembers_ByPrefixOrExactName()
	{
		var compilation = CSharpCompilation.Create("T", [CSharpSyntaxTree.ParseText("""
			public class C
			{
				public int Width { get; set; }
				public int width2 { get; set; }
				public static int WidthProperty { get; }
				internal int WidthInternal { get; set; }
			}
			""")]);
		var members = compilation.GetTypeByMetadataName("C")!.GetMembers().OfType<IPropertySymbol>().ToArray();

		// A prefix that ignores case: WID keeps Width and width2, while the static WidthProperty
		// and the internal WidthInternal are dropped.
		Assert.Equal(["width2", "Width"], RoslynServerTarget.AsRoslynSymbol("WID", members).Select(s => s.Name).OrderDescending());
		// An exact name, again ignoring case: width keeps only Width, not width2.
		Assert.Equal(["Width"], RoslynServerTarget.AsSymbol("width", members).Select(s => s.Name));
		// A null name keeps every public instance property, the two above.
		Assert.Equal(2, RoslynServerTarget.AsSymbol(null, members).Count());
	}
}
