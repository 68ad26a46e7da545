using System;
using System.Linq;
using Microsoft.Build.Locator;
using Microsoft.Extensions.Logging;
using Uno.Disposables;

namespace Uno.LSP.Roslyn.Helpers;

internal static class AssemblyResolver
{
	/// <summary>
	/// Makes the MSBuild of the .NET SDK that the project's directory resolves to loadable. MSBuild
	/// can be registered only once in a process, before any of its types is loaded, and stays
	/// registered: the first call registers it, and the handle releases nothing.
	/// </summary>
	public static IDisposable RegisterAssemblyLoader(ILogger logger, string projectDirectory)
	{
		if (!MSBuildLocator.IsRegistered)
		{
			var instance = MSBuildLocator
				.QueryVisualStudioInstances(new VisualStudioInstanceQueryOptions { DiscoveryTypes = DiscoveryType.DotNetSdk, WorkingDirectory = projectDirectory })
				.FirstOrDefault()
				?? throw new InvalidOperationException($"No .NET SDK found for {projectDirectory}");

			logger.LogInformation($"Using MSBuild {instance.Version} from {instance.MSBuildPath}");
			MSBuildLocator.RegisterInstance(instance);
		}

		return new CompositeDisposable();
	}
}
