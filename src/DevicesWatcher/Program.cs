/*
 * Command-line entry point: parses --once, --parent-pid and --help, requires a folder and a
 * platform name, creates the folder if needed and runs the iOS or Android watcher on it. Exit
 * codes are 1 for usage, 2 when the folder cannot be created, 3 for an unknown platform and 4 when
 * the parent process disappears; otherwise the watcher's result is returned.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Mono.Options;

namespace DevicesWatcher;

class Program
{
	/// <summary>
	/// Kept in a static field so the timer is not garbage-collected while it must keep firing.
	/// </summary>
	private static Timer? watchdog;
	private static void EnsureDirectory(string dir)
	{
		if (Directory.Exists(dir))
		{
			return;
		}

		try
		{
			Directory.CreateDirectory(dir);
		}
		catch
		{
			// Another process may have just created it
			if (!Directory.Exists(dir))
			{
				Console.Error.WriteLine("Unable to create required directory " + dir);
				Environment.Exit(2);
			}
		}
	}

	private static void ParentProcessWatchDog(object? state)
	{
		// A pid of 0 disables the check. Process.GetProcessById throws ArgumentException when no
		// such process runs, which ends the program with code 4.
		int parentPid = (int)state!;

		try
		{
			if (parentPid != 0)
			{
				Process.GetProcessById(parentPid);
			}
		}
		catch (ArgumentException)
		{
			Console.Error.WriteLine($"Parent process {parentPid} not found, exiting...");
			Environment.Exit(4);
		}
	}

	private static int ShowUsage(OptionSet options)
	{
		Console.WriteLine("Usage: dotnet dwatcher.dll <.vscode-folder> platform [-o|--once] [-p|--parent-pid=pid] [-h|--help]");
		Console.WriteLine();
		Console.WriteLine("Options:");
		options.WriteOptionDescriptions(Console.Out);

		return 1;
	}

	static async Task<int> Main(string[] args)
	{
		bool once = false;
		int parentPid = 0;
		bool help = false;

		var options = new OptionSet()
		{
			{ "o|once", "Watch once then exit", o => once = o is not null },
			{ "p|parent-pid=", "Automatically exit when parent process ends", (int p) => parentPid = p },
			{ "h|help", "Show help", h => help = h is not null }
		};

		int exitCode;
		try
		{
			var extra = options.Parse(args);
			if (help)
			{
				return ShowUsage(options);
			}

			// Both the folder and the platform name are positional and required.
			if (extra.Count < 2)
			{
				return ShowUsage(options);
			}

			var folder = extra[0];
			EnsureDirectory(folder);

			if (parentPid != 0)
			{
				watchdog = new Timer(ParentProcessWatchDog, parentPid, 10 * 1000, 10 * 1000);
			}

			// An unknown platform name returns 3 without printing anything.
			exitCode = extra[1] switch
			{
				"ios" => await IOSSupport.Listen(folder, once),
				"android" => await AndroidSupport.Listen(folder, once),
				_ => 3
			};
		}
		catch (OptionException ex)
		{
			Console.WriteLine(ex.Message);
			GC.KeepAlive(watchdog);
			return ShowUsage(options);
		}

		return exitCode;
	}
}
