/*
 * Plants saplings and fells trees inside a forester area. The overrides hook into FarmAreaJob:
 * candidate cells lie on a three-block grid, a cell is workable when it is fertile air or a log,
 * and WorkAt either plants one sapling or cuts a whole log column.
 */
using NPC;
using Shared;
using Welremex;
using static BlockTypes.BuiltinBlocks.Indices;

namespace Jobs
{
	public class ForesterAreaJob : FarmAreaJob
	{
		public ForesterAreaJob(ForesterAreaJobDefinition definition, Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID = null) : base(definition, owner, min, max, npcID)
		{
		}

		protected override bool AllowGoalOffset => true;

		protected override bool IsCandidatePosition(Vector3Int position)
		{
			// Only every third cell along x and z counts, measured from the minimum corner; e.g.
			// with Minimum.x = 10, x = 10, 13 and 16 qualify but 11 does not.
			return (position.x - Minimum.x) % 3 == 0 && (position.z - Minimum.z) % 3 == 0;
		}

		protected override bool CanWorkAt(Vector3Int position, ushort type)
		{
			// Air is workable only if the soil below meets the sapling's fertility requirement;
			// any other block is workable only if its type has the "log" behaviour.
			return type == air ? IsFertile(position, FarmDefinition.RequiredFertility) : ItemTypes.GetType(type).HasBehaviour("log");
		}

		protected override void WorkAt(ref NPCBase.NPCState state, Vector3Int position, ushort type)
		{
			if (type == air)
			{
				// Stages[1] is the sapling index set by ForesterAreaJobDefinition, where Stages[0]
				// is air.
				ushort sapling = FarmDefinition.Stages[1];
				// The change succeeds only if the cell is still air; on failure the NPC waits one
				// to two seconds.
				if (ServerManager.TryChangeBlock(position, air, sapling, Owner, ESetBlockFlags.DefaultAudio) != EServerChangeBlockResult.Success)
				{
					state.SetCooldown(1.0, 2.0);
					return;
				}
				state.SetIndicator(IndicatorState.NewItemIndicator(Random.NextFloat(1.5f, 2.5f), sapling));
				return;
			}
			// Cuts upward through a trunk, gathering each removed log. It stops at the first
			// non-log block, a failed change, or an unreadable position.
			while (ItemTypes.GetType(type).HasBehaviour("log") && ServerManager.TryChangeBlock(position, type, air, Owner, ESetBlockFlags.DefaultAudio) == EServerChangeBlockResult.Success)
			{
				Gather(ref state, position, ItemTypes.GetType(type));
				position = position.Add(0, 1, 0);
				if (!World.TryGetTypeAt(position, out type))
				{
					break;
				}
			}
			// Evaluated after the loop, so it also holds when nothing was cut but the inventory
			// already had items.
			ShouldTakeItems = !state.Inventory.IsEmpty;
		}
	}
}
