using System.Diagnostics;
using StreamJsonRpc;

namespace Uno.LSP.Tests;

/// <summary>
/// examples/Sample copied to a temporary folder and restored, so that a test may edit it.
/// </summary>
public static class SampleCopy
{
	public static readonly string Root = FindRoot();

	static string FindRoot()
	{
		var dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "Program.sln")))
		{
			dir = Path.GetDirectoryName(dir)!;
		}
		return dir;
	}

	public static async Task<string> CreateAsync()
	{
		var from = Path.Combine(Root, "examples", "Sample");
		var to = Path.Combine(Path.GetTempPath(), "sample-" + Guid.NewGuid());
		foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/bin/") && !f.Contains("/obj/")))
		{
			var target = Path.Combine(to, Path.GetRelativePath(from, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			File.Copy(file, target);
		}

		await Process.Start("dotnet", $"restore \"{Path.Combine(to, "Sample.App")}\"")!.WaitForExitAsync();
		return to;
	}
}

/// <summary>
/// The editor's side of reportEvent: records the names of the events the Roslyn host reports.
/// </summary>
public abstract class ReportedEvents
{
	readonly List<string> _events = new();

	[JsonRpcMethod("reportEvent")]
	public void ReportEvent(string eventName, object? payload)
	{
		lock (_events)
		{
			_events.Add(eventName);
		}
	}

	/// <summary>
	/// Adds the property Added to the sample's MainPage.cs once the host watches the project's files
	/// (an edit before that is not seen), then waits until the host has compiled it.
	/// </summary>
	public async Task AddMemberToMainPageAsync(string sample)
	{
		await WaitForEventAsync("RoslynServerTarget.CompilationLoop.WaitForChanges");
		var file = Path.Combine(sample, "Sample.App", "MainPage.cs");
		File.WriteAllText(file, File.ReadAllText(file).Replace("public int Counter;", "public int Counter;\n\t\tpublic string Added { get; set; }"));
		await WaitForEventAsync("RoslynServerTarget.CompilationLoop.CompilationDone");
	}

	/// <summary>
	/// Waits, 30 s at most, until the Roslyn host has reported the event.
	/// </summary>
	public async Task WaitForEventAsync(string eventName)
	{
		for (var i = 0; i < 300 && !_events.Contains(eventName); i++)
		{
			await Task.Delay(100);
		}
	}
}
