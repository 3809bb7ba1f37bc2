/*
 * Holds the keys and hover type that describe a block tool; the full constructor sets all four
 * properties, and the parameterless one leaves them at their defaults.
 */
namespace NetworkUI.AreaJobs
{
	public class BlockToolDescriptionSettings : IBlockToolDescriptionSettings
	{
		public string TranslationKey { get; set; }

		public string Key { get; set; }

		public string NPCTypeKey { get; set; }

		public EBlockToolHoverType HoverType { get; set; }

		public BlockToolDescriptionSettings()
		{
		}

		public BlockToolDescriptionSettings(string translationKey, string key, string npcTypeKey, EBlockToolHoverType hoverType)
		{
			TranslationKey = translationKey;
			Key = key;
			NPCTypeKey = npcTypeKey;
			HoverType = hoverType;
		}
	}
}
