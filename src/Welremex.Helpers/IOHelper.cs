/*
 * Normalizes path strings by resolving . and .. segments against an optional root folder, and
 * creates the folder a file path needs.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Welremex.Helpers
{
	public static class IOHelper
	{
		public static string SimplifyRelativeDirectory(string path, string rootFolder)
		{
			if (string.IsNullOrEmpty(path))
			{
				return path;
			}
			// Backslashes become forward slashes, and paths starting with ./ or ../ are first
			// placed under rootFolder.
			path = path.Replace('\\', '/');
			if (!string.IsNullOrEmpty(rootFolder) && (path.StartsWith("./") || path.StartsWith("../")))
			{
				path = rootFolder.Replace('\\', '/').TrimEnd('/') + "/" + path;
			}
			List<string> parts = new List<string>();
			foreach (string part in path.Split('/'))
			{
				if (part == ".")
				{
					continue;
				}
				// A .. segment removes the previous segment unless that one is also .., so leading
				// .. segments stay: a/b/../c/./d becomes a/c/d, and ../x with no root stays ../x.
				if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
				{
					parts.RemoveAt(parts.Count - 1);
					continue;
				}
				parts.Add(part);
			}
			return string.Join("/", parts);
		}

		public static JValue SimplifyRelativeDirectory(JValue path, string rootFolder)
		{
			// Null tokens and non-string tokens are returned unchanged.
			if (path == null || path.Type != JTokenType.String)
			{
				return path;
			}
			return new JValue(SimplifyRelativeDirectory((string)path, rootFolder));
		}

		public static void CreateDirectoryFromFile(string filePath)
		{
			string directory = Path.GetDirectoryName(filePath);
			// A bare file name has no directory part, so nothing is created.
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
		}
	}
}
