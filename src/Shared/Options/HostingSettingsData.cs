/*
 * Hosting options saved as JSON in a save-games file. The DefaultValue attributes only describe
 * the defaults; the fields themselves start at their language defaults unless whatever loads them
 * applies those attributes. HasPassword is true for any non-empty server password, and Serialize
 * writes the current values back to FilePath.
 */
using System.ComponentModel;
using Welremex;

namespace Shared.Options;

public class HostingSettingsData
{
	public const string FilePath = "gamedata/savegames/hosting_settings.json";

	[DefaultValue("Colony Server")]
	public string ServerName;

	[DefaultValue(EServerNetworkType.SteamNonPublic)]
	public EServerNetworkType NetworkType;

	[DefaultValue("0.0.0.0")]
	public string ServerIP;

	[DefaultValue("")]
	public string ServerPassword;

	[DefaultValue("")]
	public string RCONPassword;

	[DefaultValue(10)]
	public int MaxPlayerCount;

	[DefaultValue(typeof(ushort), "27016")]
	public ushort ServerGamePort;

	[DefaultValue(typeof(ushort), "27017")]
	public ushort ServerQueryPort;

	[DefaultValue(true)]
	public bool UseVAC;

	[DefaultValue(256)]
	public int MaxDrawDistance;

	[DefaultValue(20)]
	public int NetworkTimeoutSeconds;

	[DefaultValue(3.0)]
	public double ResetTimeoutAtFrameTime;

	public bool HasPassword => !string.IsNullOrEmpty(ServerPassword);

	public void Serialize()
	{
		JSONHelper.Serialize(FilePath, this);
	}
}
