using System.Collections.Generic;
using Shared.Options;

/// <summary>
/// Groups the hosting settings, the new-world or load-world options, the mod location pairs and the
/// auto-launch process data for one server start.
/// </summary>
public class ServerLaunchArguments
{
	public HostingSettingsData ServerSettings;

	public NewWorldOptions NewOptions;

	public LoadWorldOptions LoadOptions;

	public List<(ulong, string)> ModLocations;

	public AutoLaunchArgs AutoLaunchArguments;

	public class AutoLaunchArgs
	{
		public int ParentProcessID;

		public int SinglePlayerPort;
	}
}
