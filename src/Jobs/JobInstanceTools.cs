/*
 * Tracks the tool a job instance holds: its type, remaining durability in milliseconds, crafting
 * speed and wear multiplier. PrepareUse keeps the tool or takes a new one from the stockpile,
 * GetTooledCooldown scales work time, and ConsumeToolTime wears the tool until it is dropped.
 * Serialize and Deserialize must keep the same field order.
 */
using Welremex;

namespace Jobs
{
	public struct JobInstanceTools
	{
		public ushort ToolType;
		public int RemainingMS;
		public float CraftingSpeed;
		public float UseMultiplier;

		public bool HasTool => ToolType != 0 && RemainingMS > 0;

		public void PrepareUse(Colony colony, ref ToolSet tools, ref ushort? shouldMoveToToolShop)
		{
			// An unexpired tool that the current set still allows is kept; only the wear
			// multiplier is refreshed.
			if (HasTool && tools.Allowed.Contains(ToolType))
			{
				UseMultiplier = tools.UseMultiplier;
				return;
			}
			ToolType = 0;
			RemainingMS = 0;
			CraftingSpeed = 1f;
			UseMultiplier = tools.UseMultiplier;
			if (tools.Allowed.IsAllocated && tools.TryTakeTool(colony.ColonyGroup.Stockpile, out ItemTypesServer.ItemToolConfigFull tool))
			{
				ToolType = tool.CoreData.ItemTypeIndex;
				RemainingMS = tool.CoreData.DurabilityMS;
				CraftingSpeed = tool.CoreData.CraftingSpeed;
				// Tells the caller which tool was just taken from the stockpile.
				shouldMoveToToolShop = ToolType;
			}
		}

		public void GetTooledCooldown(float cooldown, out float actualCooldown)
		{
			// E.g. a 10 s cooldown at speed 2 becomes 5 s; a speed of zero or below leaves it
			// unchanged.
			actualCooldown = CraftingSpeed > 0f ? cooldown / CraftingSpeed : cooldown;
		}

		public void RecordUse(ref Statistics.ColonyStatsTracker stats, float seconds)
		{
			if (ToolType != 0)
			{
				stats.RecordToolUse(ToolType, (int)(seconds * 1000f));
			}
		}

		public void ConsumeToolTime(float seconds)
		{
			if (ToolType == 0)
			{
				return;
			}
			float multiplier = UseMultiplier > 0f ? UseMultiplier : 1f;
			// E.g. 2 s at multiplier 1.5 removes 3000 ms; a multiplier of zero or below counts as
			// 1.
			RemainingMS -= (int)(seconds * 1000f * multiplier);
			if (RemainingMS <= 0)
			{
				RemainingMS = 0;
				ToolType = 0;
				CraftingSpeed = 1f;
			}
		}

		public void Serialize(ByteBuilder b)
		{
			b.WriteVariable(ToolType);
			b.WriteVariable(RemainingMS);
			b.Write(CraftingSpeed);
			b.Write(UseMultiplier);
		}

		public void Deserialize(ByteReader r)
		{
			ToolType = r.ReadVariableUShort();
			RemainingMS = r.ReadVariableInt();
			CraftingSpeed = r.ReadF32();
			UseMultiplier = r.ReadF32();
		}
	}
}
