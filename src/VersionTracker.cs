/*
 * Compares the version stored in a JSON file with the current one and runs registered updaters,
 * oldest first. Only updaters newer than the stored version and not newer than the current one
 * run. The updater list is always cleared afterwards, and the current version is written back.
 * Version holds up to four numeric components, with -1 marking an absent one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Welremex;

public static class VersionTracker
{
	/// <summary>
	/// Filled by RegisterUpdater and emptied at the end of every CheckVersion, so updaters must be
	/// registered before that call.
	/// </summary>
	private static readonly List<(Version version, Action updater)> updaters = new List<(Version version, Action updater)>();

	public static Version Current => VersionTrackerServer.CurrentVersion;

	public static void RegisterUpdater(Version version, Action updater)
	{
		updaters.Add((version, updater));
	}

	public static void CheckVersion(string path, Version current)
	{
		// Without a version file no updater runs, but the file is still written below.
		if (File.Exists(path))
		{
			Version previous;
			string versionText = null;
			try
			{
				// Invalid JSON or a missing key leaves versionText null. TryParse then fails, no
				// updater runs, and the file is rewritten with the current version.
				versionText = JObject.Parse(File.ReadAllText(path)).Value<string>("version");
			}
			catch (Exception exception)
			{
				Log.WriteException("Could not read version file " + path, exception);
			}
			if (Version.TryParse(versionText, out previous))
			{
				// Sorts ascending, so older updaters run before newer ones.
				updaters.Sort((a, b) => a.version.IsNewerThan(b.version) ? 1 : (b.version.IsNewerThan(a.version) ? -1 : 0));
				for (int i = 0; i < updaters.Count; i++)
				{
					(Version version, Action updater) = updaters[i];
					// Runs only versions in the range (previous, current]. With previous 1.2 and
					// current 1.4, updaters for 1.3 and 1.4 run, while 1.2 and 1.5 are skipped.
					if (!version.IsNewerThan(previous) || version.IsNewerThan(current))
					{
						continue;
					}
					Log.Write(string.Format("Updating files from version {0} to {1}", previous, version));
					try
					{
						updater();
					}
					catch (Exception exception)
					{
						// A failing updater is logged, and later updaters still run.
						Log.WriteException("Exception updating to version " + version, exception);
					}
				}
			}
		}
		updaters.Clear();
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, new JObject { { "version", current.ToString() } }.ToString());
	}

	public struct Version : IEquatable<Version>
	{
		/// <summary>
		/// Each component is -1 when the version text did not specify it.
		/// </summary>
		public int Major;
		public int Minor;
		public int Build;
		public int Revision;

		public Version(int major, int minor, int build) : this(major, minor, build, -1)
		{
		}

		public Version(int major, int minor, int build, int revision)
		{
			Major = major;
			Minor = minor;
			Build = build;
			Revision = revision;
		}

		/// <summary>
		/// Throws FormatException when TryParse rejects the text.
		/// </summary>
		public Version(string version)
		{
			if (!TryParse(version, out Version parsed))
			{
				throw new FormatException("Could not parse [" + version + "] as a version");
			}
			this = parsed;
		}

		public int this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return Major;
					case 1: return Minor;
					case 2: return Build;
					case 3: return Revision;
					default: throw new IndexOutOfRangeException();
				}
			}
		}

		/// <summary>
		/// Accepts one to four dot-separated non-negative integers and fills the rest with -1.
		/// "1.2" gives (1, 2, -1, -1). "1.-2", "1..2" and "1.2.3.4.5" are rejected. On failure the
		/// output is all -1.
		/// </summary>
		public static bool TryParse(string text, out Version version)
		{
			version = new Version(-1, -1, -1, -1);
			if (string.IsNullOrWhiteSpace(text))
			{
				return false;
			}
			string[] parts = text.Trim().Split('.');
			if (parts.Length > 4)
			{
				return false;
			}
			int[] values = { -1, -1, -1, -1 };
			for (int i = 0; i < parts.Length; i++)
			{
				if (!int.TryParse(parts[i], out values[i]) || values[i] < 0)
				{
					return false;
				}
			}
			version = new Version(values[0], values[1], values[2], values[3]);
			return true;
		}

		/// <summary>
		/// Only components defined on both sides are compared, so "1.2" and "1.2.5" are each a
		/// sub-version of the other.
		/// </summary>
		public bool IsSubVersionOf(Version other)
		{
			for (int i = 0; i < 4; i++)
			{
				if (this[i] >= 0 && other[i] >= 0 && this[i] != other[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Treats absent components as 0 and decides at the first differing component, so neither
		/// "1.2" nor "1.2.0" is newer than the other.
		/// </summary>
		public bool IsNewerThan(Version other)
		{
			for (int i = 0; i < 4; i++)
			{
				int a = System.Math.Max(this[i], 0);
				int b = System.Math.Max(other[i], 0);
				if (a != b)
				{
					return a > b;
				}
			}
			return false;
		}

		/// <summary>
		/// Compares raw components including -1, so "1.2" does not equal "1.2.0".
		/// </summary>
		public bool Equals(Version other)
		{
			return Major == other.Major && Minor == other.Minor && Build == other.Build && Revision == other.Revision;
		}

		public override bool Equals(object obj)
		{
			return obj is Version other && Equals(other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Major, Minor, Build, Revision);
		}

		/// <summary>
		/// Stops at the first absent component; Major is always written.
		/// </summary>
		public override string ToString()
		{
			string text = Major.ToString();
			for (int i = 1; i < 4 && this[i] >= 0; i++)
			{
				text += "." + this[i];
			}
			return text;
		}

		public static bool operator ==(Version a, Version b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(Version a, Version b)
		{
			return !a.Equals(b);
		}
	}
}
