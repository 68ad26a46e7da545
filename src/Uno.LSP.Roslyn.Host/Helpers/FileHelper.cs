using System.IO;

namespace Uno.LSP.Roslyn.Helpers;

internal static class FileHelper
{
	/// <summary>
	/// MSBuild writes paths with '\'; they are given the separator of this platform.
	/// </summary>
	public static string NormalizePath(string path)
		=> path.Replace('\\', Path.DirectorySeparatorChar);
}
