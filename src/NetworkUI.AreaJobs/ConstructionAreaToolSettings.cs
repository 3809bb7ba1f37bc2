/*
 * Holds the keys and construction kind of a construction-area tool; the full constructor sets all
 * four properties, and the empty one leaves them at their defaults.
 */
namespace NetworkUI.AreaJobs
{
	public class ConstructionAreaToolSettings : IConstructionAreaToolSettings
	{
		public string TranslationKey { get; set; }

		public string Key { get; set; }

		public string NPCTypeKey { get; set; }

		public EConstructionKind Kind { get; set; }

		public ConstructionAreaToolSettings()
		{
		}

		public ConstructionAreaToolSettings(string translationKey, string key, string npcTypeKey, EConstructionKind kind)
		{
			TranslationKey = translationKey;
			Key = key;
			NPCTypeKey = npcTypeKey;
			Kind = kind;
		}
	}
}
