using System.Collections.Generic;
using Microsoft.Build.Evaluation;

namespace Uno.LSP.Roslyn.Helpers;

internal static class MSBuildHelper
{
	/// <summary>
	/// Evaluates the project in a collection of its own, which the caller disposes.
	/// </summary>
	public static Project EvaluateProject(string projectPath, string? configuration, string? targetFramework)
		=> new ProjectCollection(GetGlobalProperties(configuration, targetFramework)).LoadProject(projectPath);

	/// <summary>
	/// Configuration and TargetFramework, each only when it is given.
	/// </summary>
	public static Dictionary<string, string> GetGlobalProperties(string? configuration, string? targetFramework)
	{
		var properties = new Dictionary<string, string>();
		if (!string.IsNullOrEmpty(configuration))
		{
			properties["Configuration"] = configuration;
		}
		if (!string.IsNullOrEmpty(targetFramework))
		{
			properties["TargetFramework"] = targetFramework;
		}
		return properties;
	}
}
