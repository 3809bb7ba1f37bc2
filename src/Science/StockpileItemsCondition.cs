/*
 * Research condition met when the colony stockpile contains every listed item amount; it is
 * consumed by removing those items. It is written as a type byte, an item count, and then the type
 * and amount of each item.
 */
using System.Collections.Generic;
using Shared;
using Welremex;

namespace Science
{
	public class StockpileItemsCondition : IResearchableCondition
	{
		public List<InventoryItem> Items = new List<InventoryItem>();

		public bool IsConditionMet(IResearchable researchable, ColonyScienceState manager)
		{
			return manager.Colony.Stockpile.Contains(Items);
		}

		public void ConsumeCondition(IResearchable researchable, ColonyGroup manager)
		{
			manager.Stockpile.TryRemove(Items);
		}

		public void WriteTo(ByteBuilder b)
		{
			b.Write((byte)EConditionMessageType.ItemRequirement);
			b.WriteVariable((uint)Items.Count);
			for (int i = 0; i < Items.Count; i++)
			{
				b.WriteVariable(Items[i].Type);
				b.WriteVariable((uint)Items[i].Amount);
			}
		}
	}
}
