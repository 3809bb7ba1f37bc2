/*
 * Single-spot job whose NPC, standing there, works on a valid ConstructionArea of the same colony
 * found within Range blocks. Each visit either does one unit of that area's work, removes an area
 * with nothing left, sends the NPC to drop carried items, or idles it with a recorded idle time.
 */
using NPC;
using Shared;
using Welremex;

namespace Jobs.Implementations.Construction
{
	public class ConstructionJob : FarmAreaJob
	{
		public ConstructionJob(ConstructionJobDefinition definition, Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID = null) : base(definition, owner, min, max, npcID)
		{
			ConstructionJobDefinition = definition;
		}

		public ConstructionJobDefinition ConstructionJobDefinition { get; }

		public void Refuse(string message)
		{
			IsValid = false;
			Chatting.Chat.Send(Owner.ColonyGroup.Owners, message);
		}

		public override JobLocation GetJobLocation()
		{
			return new JobLocation(Minimum, true);
		}

		public override void OnNPCAtJob(ref NPCBase.NPCState state)
		{
			state.JobIsDone = true;
			int range = ConstructionJobDefinition.Range;
			// The search box is the job's bounds grown by Range on every side; new jobs have
			// Minimum equal to Maximum, because CreateAreaJob passes min twice.
			if (AreaJobTracker.ExistingAreaAt(Minimum - range, Maximum + range, area => area is ConstructionArea && area.Owner == Owner && area.IsValid, out IAreaJob found))
			{
				ConstructionArea area = (ConstructionArea)found;
				if (!area.TryGetWorkPosition(out Vector3Int position, out ushort type))
				{
					// Only loaded areas are removed, so an area whose corners cannot be read
					// survives a failed search.
					if (area.IsLoaded)
					{
						AreaJobTracker.RemoveJob(area);
					}
					state.SetCooldown(0.2, 0.4);
					return;
				}
				ItemTypes.ItemType removed = area.Work(ref state, position, type);
				if (removed != null)
				{
					Gather(ref state, position, removed);
					state.SetCooldown(area.GetSeconds(removed));
				}
				return;
			}
			if (!state.Inventory.IsEmpty)
			{
				ShouldTakeItems = true;
				state.SetCooldown(0.2, 0.4);
				return;
			}
			float idle = Random.NextFloat(8f, 16f);
			state.SetIndicator(IndicatorState.NewIdleIndicator(idle));
			Owner.Statistics.RecordNPCIdleTime(NPCType, idle);
		}
	}
}
