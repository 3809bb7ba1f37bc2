/*
 * Holds the server's version and the rules that tie other versions to it: which client versions
 * may connect and which mod version lists load. It also registers which stale settings files are
 * removed when the save folder's recorded version is checked. The Steam version strings are built
 * from CurrentVersion when the type initializes.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class VersionTrackerServer
{
	/// <summary>
	/// A client may connect if its version is in the current version line or newer.
	/// </summary>
	public static bool IsConnectable(VersionTracker.Version version)
	{
		return version.IsSubVersionOf(VersionTrackerServer.CurrentVersion) || version.IsNewerThan(VersionTrackerServer.CurrentVersion);
	}

	/// <summary>
	/// Returns true as soon as any listed version matches the current line or one of the accepted
	/// older lines; an empty list yields false.
	/// </summary>
	public static bool IsModLoadable(IEnumerable<VersionTracker.Version> versions)
	{
		foreach (VersionTracker.Version version in versions)
		{
			if (version.IsSubVersionOf(VersionTrackerServer.CurrentVersion) || version.IsSubVersionOf(new VersionTracker.Version(0, 10, 3, -1)) || version.IsSubVersionOf(new VersionTracker.Version(0, 10, 2, -1)) || version.IsSubVersionOf(new VersionTracker.Version(0, 10, 1, -1)) || version.IsSubVersionOf(new VersionTracker.Version(0, 10, 0, -1)) || version.IsSubVersionOf(new VersionTracker.Version(0, 9, 2)) || version.IsSubVersionOf(new VersionTracker.Version(0, 9, 1)) || version.IsSubVersionOf(new VersionTracker.Version(0, 9, 0)))
			{
				return true;
			}
		}
		return false;
	}

	public static void CheckVersion()
	{
		// Both updaters are registered before VersionTracker.CheckVersion reads
		// serverversion.json, so they are in place when that check runs.
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 5, 0), delegate ()
		{
			if (File.Exists("gamedata/savegames/server.json"))
			{
				File.Delete("gamedata/savegames/server.json");
			}
		});

		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 7, 0, 143), delegate ()
		{
			if (File.Exists("gamedata/savegames/hosting_settings.json"))
			{
				File.Delete("gamedata/savegames/hosting_settings.json");
			}
		});
		
		VersionTracker.CheckVersion("gamedata/savegames/serverversion.json", VersionTrackerServer.CurrentVersion);
	}

	/// <summary>
	/// Declared before the two strings below, because static field initializers run in textual
	/// order and those strings read it while initializing.
	/// </summary>
	public static VersionTracker.Version CurrentVersion = new VersionTracker.Version(0, 11, 0, 6);

	public static string SteamMatchmakingVersion = string.Format("{0:D2}.{1:D2}.{2:D2}.{3:D3}",
		VersionTrackerServer.CurrentVersion[0], 
		VersionTrackerServer.CurrentVersion[1], 
		VersionTrackerServer.CurrentVersion[2], 
		VersionTrackerServer.CurrentVersion[3]);

	/// <summary>
	/// Uses only the first three parts: "GameVersion=0.11.0".
	/// </summary>
	public static string SteamGameDataVersion = string.Format("GameVersion={0}.{1}.{2}",
		VersionTrackerServer.CurrentVersion[0], 
		VersionTrackerServer.CurrentVersion[1], 
		VersionTrackerServer.CurrentVersion[2]);
}
