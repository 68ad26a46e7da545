/*
 * Reads a key=value file into a dictionary, splitting each line at its first '=', so "a=b=c" gives
 * key "a" and value "b=c". A missing file yields an empty dictionary.
 */
#nullable enable

using System.Diagnostics.CodeAnalysis;
using static System.StringComparison;

namespace DevicesWatcher;

public static class SimpleIniParser
{
	public static IDictionary<string, string> FromFile(string filename)
	{
		var result = new Dictionary<string, string>();
		if (File.Exists(filename))
		{
			foreach(var line in File.ReadLines(filename))
			{
				var idx = line.IndexOf('=');
				if (idx != -1)
				{
					result.Add(line.Substring(0, idx), line.Substring(idx + 1));
				}
			}
		}

		return result;
	}
}
