/*
 * Runs a box-shaped farm area as an NPC job. It picks one sub position at a time by scanning the
 * area from a rotating cursor and sends the NPC there. At that spot it plants the first stage on
 * fertile air or harvests the last stage into the NPC's inventory. ShouldTakeItems sends the NPC
 * to the stockpile after MaxGathersPerRun gathers, or when nothing is left to do while it carries
 * items. positionSub is cleared after each visit or job pathing problem, so the next
 * GetJobLocation scans again.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using NPC;
using Shared;
using Welremex;

namespace Jobs
{
	public class FarmAreaJob : IAreaJob2, IJob
	{
		/// <summary>
		/// Scratch list shared by every Gather call on any farm. It is cleared at the start of each
		/// call.
		/// </summary>
		protected static readonly List<ItemTypes.ItemTypeDrops> GatherResults = new List<ItemTypes.ItemTypeDrops>();

		protected Vector3Int positionSub = Vector3Int.invalidPos;
		/// <summary>
		/// Scan start index. It moves just past each chosen cell, so the area is worked in a round
		/// instead of always from the first cell.
		/// </summary>
		protected int positionCursor;
		protected int gathersThisRun;

		public FarmAreaJob(AbstractFarmAreaJobDefinition definition, Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID = null)
		{
			FarmDefinition = definition;
			Owner = owner;
			Minimum = min;
			Maximum = max;
			IsValid = owner != null;
			// A saved NPC is reattached only if its id resolves to an NPC of the same colony.
			if (IsValid && npcID.HasValue && npcID.Value.IsValid && NPCTracker.TryGetNPC(npcID.Value, out NPCBase npc) && npc.Colony == owner)
			{
				npc.TakeJob(this);
			}
		}

		public AbstractFarmAreaJobDefinition FarmDefinition { get; }

		public AreaJobIndex AreaJobIndex { get; set; }

		public IAreaJobDefinition Definition => FarmDefinition;

		public Vector3Int Minimum { get; }

		public Vector3Int Maximum { get; }

		public Colony Owner { get; }

		public NPCBase NPC { get; protected set; }

		public bool IsValid { get; protected set; }

		public bool IsDirty { get; set; }

		public bool ShouldTakeItems { get; set; }

		public NPCType NPCType => FarmDefinition.UsedNPCType;

		public virtual float NPCShopGameHourMinimum => TimeCycle.Settings.SleepTimeEnd;

		public virtual float NPCShopGameHourMaximum => TimeCycle.Settings.SleepTimeStart;

		public virtual EAreaOverlapType OverlapTypeSource => EAreaOverlapType.Job;

		public virtual EAreaOverlapType OverlapTypeAllowed => EAreaOverlapType.Construction;

		protected virtual bool AllowGoalOffset => false;

		public virtual JToken GetMiscSaveData()
		{
			return null;
		}

		public virtual void OnRemove()
		{
			if (!IsValid)
			{
				return;
			}
			IsValid = false;
			Owner.JobFinder.UnregisterJob(this);
		}

		public virtual void SetNPC(NPCBase npc)
		{
			// Setting the same NPC again keeps progress. A different NPC resets the target, the
			// gather count and the haul flag.
			if (NPC == npc)
			{
				return;
			}
			NPC = npc;
			positionSub = Vector3Int.invalidPos;
			gathersThisRun = 0;
			ShouldTakeItems = false;
			IsDirty = true;
		}

		public virtual void OnNPCUpdate(NPCBase npc)
		{
			npc.SetGoal<GoalJob>();
		}

		public virtual JobLocation GetJobLocation()
		{
			if (positionSub == Vector3Int.invalidPos)
			{
				CalculateSubPosition();
			}
			if (positionSub == Vector3Int.invalidPos)
			{
				// With nothing to work, the area centre is used; for example, min (0,0,0) and max
				// (9,0,9) give (4,0,4).
				return new JobLocation(Minimum + (Maximum - Minimum) / 2, true);
			}
			return new JobLocation(positionSub, AllowGoalOffset);
		}

		public virtual void OnNPCAtJob(ref NPCBase.NPCState state)
		{
			state.JobIsDone = true;
			Vector3Int position = positionSub;
			// The target is used up here, so each visit starts a fresh scan even if the work below
			// fails.
			positionSub = Vector3Int.invalidPos;
			if (position == Vector3Int.invalidPos)
			{
				// With no work found, an NPC carrying items goes to the stockpile. Otherwise it
				// idles for 8 to 16, and that time is recorded.
				if (!state.Inventory.IsEmpty)
				{
					ShouldTakeItems = true;
					state.SetCooldown(0.2, 0.4);
					return;
				}
				float idle = Random.NextFloat(8f, 16f);
				state.SetIndicator(IndicatorState.NewIdleIndicator(idle));
				Owner.Statistics.RecordNPCIdleTime(NPCType, idle);
				return;
			}
			if (!World.TryGetTypeAt(position, out ushort type))
			{
				state.SetCooldown(4.0, 6.0);
				return;
			}
			if (AllowGoalOffset && NPC != null && (NPC.Position.x != position.x || NPC.Position.z != position.z))
			{
				// With offsets allowed, the NPC may stand off the target column, so it is turned
				// to face the block.
				NPC.LookAt(position.Vector);
			}
			// Checked again because the block may have changed since the scan.
			if (CanWorkAt(position, type))
			{
				WorkAt(ref state, position, type);
			}
			else
			{
				state.SetCooldown(0.2, 0.4);
			}
		}

		public virtual void OnNPCAtStockpile(ref NPCBase.NPCState state)
		{
			ShouldTakeItems = false;
			gathersThisRun = 0;
			state.Inventory.Dump(Owner);
			state.SetCooldown(0.2, 0.4);
			state.JobIsDone = true;
		}

		public virtual void OnGoalChanged(INPCGoal oldGoal, INPCGoal newGoal)
		{
		}

		public virtual ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
		{
			// A job-side problem drops the current target and asks for a quick retry. A stockpile
			// problem, or having no target, shows the path error.
			if (problem != ENPCJobPathingProblemDescription.NoPathToStockpile && positionSub != Vector3Int.invalidPos)
			{
				positionSub = Vector3Int.invalidPos;
				return ENPCJobPathingProblemResult.QuickRetryNewLocation;
			}
			return ENPCJobPathingProblemResult.ShowPathError;
		}

		protected virtual void CalculateSubPosition()
		{
			positionSub = Vector3Int.invalidPos;
			// Sizes are inclusive; for example, min.x 2 and max.x 5 give sizeX 4. An inverted box
			// leaves no target.
			int sizeX = Maximum.x - Minimum.x + 1;
			int sizeY = Maximum.y - Minimum.y + 1;
			int sizeZ = Maximum.z - Minimum.z + 1;
			if (sizeX <= 0 || sizeY <= 0 || sizeZ <= 0)
			{
				return;
			}
			int count = sizeX * sizeY * sizeZ;
			for (int i = 0; i < count; i++)
			{
				// Visits every cell once, starting at the cursor and wrapping. With count 10 and
				// cursor 7 the order is 7, 8, 9, 0 … 6.
				int index = (positionCursor + i) % count;
				Vector3Int position = PositionAt(index, sizeX, sizeZ);
				if (!IsCandidatePosition(position) || !World.TryGetTypeAt(position, out ushort type) || !CanWorkAt(position, type))
				{
					continue;
				}
				positionCursor = (index + 1) % count;
				positionSub = position;
				return;
			}
		}

		protected virtual Vector3Int PositionAt(int index, int sizeX, int sizeZ)
		{
			// x varies fastest, then z, then y. With sizeX 3 and sizeZ 2, index 4 gives offset
			// (1,0,1) and index 7 gives (1,1,0).
			return Minimum.Add(index % sizeX, index / (sizeX * sizeZ), index / sizeX % sizeZ);
		}

		protected virtual bool IsCandidatePosition(Vector3Int position)
		{
			return true;
		}

		protected virtual bool CanWorkAt(Vector3Int position, ushort type)
		{
			ushort[] stages = FarmDefinition.Stages;
			if (stages == null || stages.Length < 2)
			{
				return false;
			}
			// Only the last stage is harvestable; blocks in intermediate stages are skipped.
			if (type == stages[stages.Length - 1])
			{
				return true;
			}
			// Air can be planted only when the block below has the required fertility.
			return type == global::BlockTypes.BuiltinBlocks.Indices.air && IsFertile(position, FarmDefinition.RequiredFertility);
		}

		protected virtual void WorkAt(ref NPCBase.NPCState state, Vector3Int position, ushort type)
		{
			ushort[] stages = FarmDefinition.Stages;
			if (type == stages[stages.Length - 1])
			{
				// Harvesting clears the block to air first, and drops are gathered only if that
				// change succeeded.
				if (ServerManager.TryChangeBlock(position, type, global::BlockTypes.BuiltinBlocks.Indices.air, Owner, ESetBlockFlags.DefaultAudio) != EServerChangeBlockResult.Success)
				{
					state.SetCooldown(1.0, 2.0);
					return;
				}
				Gather(ref state, position, ItemTypes.GetType(type));
				return;
			}
			if (ServerManager.TryChangeBlock(position, type, stages[0], Owner, ESetBlockFlags.DefaultAudio) != EServerChangeBlockResult.Success)
			{
				state.SetCooldown(1.0, 2.0);
				return;
			}
			state.SetIndicator(IndicatorState.NewItemIndicator(Random.NextFloat(1.5f, 2.5f), stages[0]));
		}

		protected void Gather(ref NPCBase.NPCState state, Vector3Int position, ItemTypes.ItemType gatheredType)
		{
			GatherResults.Clear();
			List<ItemTypes.ItemTypeDrops> drops = gatheredType.OnRemoveItems;
			for (int i = 0; i < (drops?.Count ?? 0); i++)
			{
				InventoryItem rolled = drops[i].RollResult();
				if (rolled.Type != 0 && rolled.Amount > 0)
				{
					GatherResults.Add(new ItemTypes.ItemTypeDrops(rolled.Type, rolled.Amount));
				}
			}
			// Handlers receive the rolled drops before they go into the NPC's inventory. Rolls
			// with no type or no amount are left out.
			ModLoader.Callbacks.OnNPCGathered.Invoke(this, position, GatherResults);
			for (int i = 0; i < GatherResults.Count; i++)
			{
				state.Inventory.Add(GatherResults[i].item);
			}
			InventoryItem shown = ItemTypes.ItemTypeDrops.GetWeightedRandom(GatherResults);
			state.SetIndicator(IndicatorState.NewItemIndicator(Random.NextFloat(1.5f, 2.5f), shown.Type));
			gathersThisRun++;
			// Reaching the limit sends the NPC to the stockpile next; for example, the third
			// gather with MaxGathersPerRun 3.
			if (gathersThisRun >= FarmDefinition.MaxGathersPerRun)
			{
				ShouldTakeItems = true;
			}
		}

		protected static bool IsFertile(Vector3Int position, ItemTypes.EFertileState required)
		{
			if (required == ItemTypes.EFertileState.Not)
			{
				return true;
			}
			// Any fertility flag shared with the block below is enough. A block below that cannot
			// be read counts as infertile.
			return World.TryGetTypeAt(position.Add(0, -1, 0), out ItemTypes.ItemType below) && (below.BlockFertility & required) != 0;
		}
	}
}
