/*
 * Turns a tool set entry's item names into item indices and picks the first allowed tool that a
 * stockpile can supply, either by taking it or by only checking for it.
 */
using Welremex;
using Welremex.Collections;

namespace Jobs
{
	public struct ToolSet
	{
		public StructList<ushort> Allowed;

		public float UseMultiplier;

		public StructList<ushort> Shown;

		/// <summary>
		/// Names are resolved through ItemTypes at construction, so entries must be built after
		/// item types exist.
		/// </summary>
		public ToolSet(ToolSetManager.FileEntry entry)
		{
			UseMultiplier = entry.useMultiplier;
			Allowed = new StructList<ushort>(entry.usable.Length);
			for (int i = 0; i < entry.usable.Length; i++)
			{
				Allowed.Add(ItemTypes.GetType(entry.usable[i]).ItemIndex);
			}
			Shown = new StructList<ushort>(entry.shown.Length);
			for (int j = 0; j < entry.shown.Length; j++)
			{
				Shown.Add(ItemTypes.GetType(entry.shown[j]).ItemIndex);
			}
		}

		/// <summary>
		/// Checks tools in Allowed order, and the first match wins. A tool that needs no stockpile
		/// item is returned without removing anything.
		/// </summary>
		public bool TryTakeTool(Stockpile stockpile, out ItemTypesServer.ItemToolConfigFull foundTool)
		{
			for (int i = 0; i < Allowed.Count; i++)
			{
				ushort toolType = Allowed[i];
				if (ItemTypesServer.TryGetToolConfig(toolType, out ItemTypesServer.ItemToolConfigFull config) && (!config.CoreData.RequiresStockpileItem || stockpile.TryRemoveTool(toolType, true)))
				{
					foundTool = config;
					return true;
				}
			}
			foundTool = default(ItemTypesServer.ItemToolConfigFull);
			return false;
		}

		/// <summary>
		/// Same order and rule as TryTakeTool, but the stockpile is only checked and nothing is
		/// removed.
		/// </summary>
		public bool TryFindTool(Stockpile stockpile, out ItemTypesServer.ItemToolConfigFull foundTool)
		{
			for (int i = 0; i < Allowed.Count; i++)
			{
				ushort toolType = Allowed[i];
				if (ItemTypesServer.TryGetToolConfig(toolType, out ItemTypesServer.ItemToolConfigFull config) && (!config.CoreData.RequiresStockpileItem || stockpile.HasToolsAvailable(toolType)))
				{
					foundTool = config;
					return true;
				}
			}
			foundTool = default(ItemTypesServer.ItemToolConfigFull);
			return false;
		}
	}
}
