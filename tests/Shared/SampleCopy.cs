using System.Diagnostics;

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

	/// <summary>
	/// Waits, 30 s at most, until the Roslyn host has reported the event.
	/// </summary>
	public static async Task WaitForEventAsync(List<string> events, string eventName)
	{
		for (var i = 0; i < 300 && !events.Contains(eventName); i++)
		{
			await Task.Delay(100);
		}
	}
}
