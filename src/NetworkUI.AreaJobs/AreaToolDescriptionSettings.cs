/*
 * Settings for an area-selection tool: its keys, size-check kind, surface-area, height and column
 * limits, allowed block names and required fertility. The static factories fill in the limits for
 * three size-check kinds.
 */
namespace NetworkUI.AreaJobs
{
	public class AreaToolDescriptionSettings : IToolDescription, IAreaSizeCheckerSettings
	{
		/// <summary>
		/// 32 × 32 = 1024 cells.
		/// </summary>
		public const int StandardMaxSurfaceArea = 32 * 32;

		public string TranslationKey { get; set; }

		public string Key { get; set; }

		public string NPCTypeKey { get; set; }

		public ESizeCheckKind SizeCheckKind { get; set; }

		public int MaxSurfaceArea { get; set; }

		public int MinSurfaceArea { get; set; }

		public int MaxBoxHeight { get; set; }

		public int MinFarmableColumns { get; set; }

		public string[] AllowedBlockNames { get; set; }

		public ItemTypes.EFertileState RequiredFertility { get; set; }

		/// <summary>
		/// Leaves every property at its default; values are then set through the property setters.
		/// </summary>
		public AreaToolDescriptionSettings()
		{
		}

		/// <summary>
		/// minSurfaceArea comes before maxSurfaceArea in the parameter list.
		/// </summary>
		public AreaToolDescriptionSettings(string translationKey, string key, string npcTypeKey, ESizeCheckKind sizeCheckKind, int minSurfaceArea, int maxSurfaceArea, int maxBoxHeight, int minFarmableColumns, string[] allowedBlockNames, ItemTypes.EFertileState requiredFertility)
		{
			TranslationKey = translationKey;
			Key = key;
			NPCTypeKey = npcTypeKey;
			SizeCheckKind = sizeCheckKind;
			MinSurfaceArea = minSurfaceArea;
			MaxSurfaceArea = maxSurfaceArea;
			MaxBoxHeight = maxBoxHeight;
			MinFarmableColumns = minFarmableColumns;
			AllowedBlockNames = allowedBlockNames;
			RequiredFertility = requiredFertility;
		}

		public static AreaToolDescriptionSettings NewStandard(string translationKey, string key, string npcTypeKey, string[] allowedBlockNames, ItemTypes.EFertileState requiredFertility)
		{
			// Area from 1 to 1024 cells, height 1, and at least one farmable column.
			return new AreaToolDescriptionSettings(translationKey, key, npcTypeKey, ESizeCheckKind.Standard, 1, StandardMaxSurfaceArea, 1, 1, allowedBlockNames, requiredFertility);
		}

		public static AreaToolDescriptionSettings NewBlockFarm(string translationKey, string key, string npcTypeKey, int minimumSide, int maximumSide, string[] allowedBlockNames, ItemTypes.EFertileState requiredFertility)
		{
			// Side lengths are squared into areas: minimumSide 3 and maximumSide 10 give a range
			// of 9 to 100 cells.
			return new AreaToolDescriptionSettings(translationKey, key, npcTypeKey, ESizeCheckKind.BlockFarm, minimumSide * minimumSide, maximumSide * maximumSide, 1, 1, allowedBlockNames, requiredFertility);
		}

		public static AreaToolDescriptionSettings NewForest(string translationKey, string key, string npcTypeKey, ItemTypes.EFertileState requiredFertility)
		{
			// Same limits as NewStandard, but no block-name list is passed, so AllowedBlockNames
			// is null.
			return new AreaToolDescriptionSettings(translationKey, key, npcTypeKey, ESizeCheckKind.Forest, 1, StandardMaxSurfaceArea, 1, 1, null, requiredFertility);
		}
	}
}
