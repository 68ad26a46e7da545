/*
 * Opens a C# project in an MSBuild workspace and returns the project together with its workspace.
 * LoadProjectAsync registers an assembly loader for the project's folder, taken from the full path
 * so a relative path works too, and keeps it registered while OpenProjectAsync creates the
 * workspace with global properties from the configuration and target framework. Workspace failures
 * are only logged as warnings.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.Extensions.Logging;

namespace Uno.LSP.Roslyn.Helpers;

internal static class RoslynHelper
{
	public static async Task<(Project, Workspace)> LoadProjectAsync(ILogger logger, string projectPath, string? configuration, string? targetFramework)
	{
		using (AssemblyResolver.RegisterAssemblyLoader(logger, Path.GetDirectoryName(Path.GetFullPath(projectPath))!))
		{
			// Awaited inside the using block so the loader stays registered until the open has
			// finished; returning the task unawaited would dispose it first.
			return await OpenProjectAsync(logger, projectPath, configuration, targetFramework);
		}
	}

	/// <summary>
	/// Kept apart from LoadProjectAsync, so that no MSBuild type is touched before the loader is
	/// registered.
	/// </summary>
	private static async Task<(Project, Workspace)> OpenProjectAsync(ILogger logger, string projectPath, string? configuration, string? targetFramework)
	{
		var workspace = MSBuildWorkspace.Create(MSBuildHelper.GetGlobalProperties(configuration, targetFramework));
		workspace.RegisterWorkspaceFailedHandler(e => logger.LogWarning($"Workspace: {e.Diagnostic}"));

		logger.LogInformation($"Loading project {projectPath}");
		var project = await workspace.OpenProjectAsync(projectPath);
		return (project, workspace);
	}
}
