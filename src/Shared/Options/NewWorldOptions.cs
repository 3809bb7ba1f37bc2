/*
 * Settings for creating a world. GetDefault gives an empty name, a random numeric seed, the
 * server's default difficulty left unlocked, and the either world type.
 */
namespace Shared.Options;

public class NewWorldOptions
{
	public string WorldName;
	public string Seed;
	public string DifficultyKey;
	public bool DifficultyIsLocked;
	public int WorldType;

	public static NewWorldOptions GetDefault()
	{
		return new NewWorldOptions
		{
			WorldName = "",
			Seed = Welremex.Random.Next().ToString(),
			DifficultyKey = ServerManager.ServerSettings.DifficultyOptions.Default,
			DifficultyIsLocked = false,
			WorldType = WorldConfigFile.WorldTypeEither
		};
	}
}
