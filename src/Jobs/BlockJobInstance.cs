/*
 * Base per-block job: a block entity tied to one position and colony that also serves as the NPC
 * job there. It is set up on placement through SetupCreate or on chunk load through SetupLoad. It
 * registers with the colony's job finder whenever a colony is known, and it saves only the colony
 * id. Most job callbacks are forwarded to the IBlockJobSettings shared by every instance of that
 * block type.
 */
using BlockEntities;
using NPC;
using Welremex;

namespace Jobs
{
	public class BlockJobInstance : IJob, IBlockEntity, IBlockEntitySerializable, IBlockEntityKeepLoaded, IBlockEntityOnRemove
	{
		public Vector3Int Position { get; set; }

		public ItemTypes.ItemType BlockType { get; set; }

		public IBlockJobSettings Settings { get; set; }

		public Colony Owner { get; set; }

		public NPCBase NPC { get; set; }

		public bool IsValid { get; set; }

		public bool ShouldTakeItems { get; set; }

		public NPCType NPCType => Settings.NPCType;

		public float NPCShopGameHourMinimum => Settings.NPCShopGameHourMinimum;

		public float NPCShopGameHourMaximum => Settings.NPCShopGameHourMaximum;

		public virtual void SetupCreate(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, Colony colony)
		{
			Settings = settings;
			Position = position;
			BlockType = type;
			Owner = colony;
			// Without a colony the instance stays invalid and is never registered.
			IsValid = colony != null;
			if (IsValid)
			{
				colony.JobFinder.RegisterJobAdded(this);
			}
		}

		public virtual void SetupLoad(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, ByteReader reader)
		{
			Settings = settings;
			Position = position;
			BlockType = type;
			Colony colony = null;
			if (reader != null)
			{
				// Saved data holds a variable-length colony id. If that colony cannot be found,
				// the job stays invalid.
				ServerManager.ColonyTracker.TryGet(new ColonyID(reader.ReadVariableInt()), out colony);
			}
			else if (ServerManager.ColonyTracker.TryGetNearRecovery(position, 200, out colony, out int _))
			{
				Log.WriteWarning(string.Format("Loading job {0} with no colony attached at {1}, recovering colony {2}", type.Name, position, colony.Name));
			}
			Owner = colony;
			IsValid = colony != null;
			if (IsValid)
			{
				colony.JobFinder.RegisterJobLoaded(this);
			}
		}

		public virtual ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
		{
			// Writes only the colony id, which SetupLoad reads back. LoadChunkOnStartup also asks
			// for this chunk to be loaded at startup.
			builder.WriteVariable(Owner.ColonyID.Value);
			return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
		}

		public virtual EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
		{
			return EKeepChunkLoadedResult.YesLong;
		}

		public virtual void OnRemove(Vector3Int blockPosition)
		{
			// The guard makes removal idempotent, so the job is unregistered at most once.
			if (!IsValid)
			{
				return;
			}
			IsValid = false;
			Owner?.JobFinder.UnregisterJob(this);
		}

		public virtual void SetNPC(NPCBase npc)
		{
			NPC = npc;
		}

		public virtual void OnNPCUpdate(NPCBase npc)
		{
			npc.SetGoal<GoalJob>();
		}

		public virtual JobLocation GetJobLocation()
		{
			return Settings.GetJobLocation(this);
		}

		public virtual void OnNPCAtJob(ref NPCBase.NPCState state)
		{
			Settings.OnNPCAtJob(this, ref state);
		}

		public virtual void OnNPCAtStockpile(ref NPCBase.NPCState state)
		{
			Settings.OnNPCAtStockpile(this, ref state);
		}

		public virtual void OnGoalChanged(INPCGoal oldGoal, INPCGoal newGoal)
		{
			Settings.OnGoalChanged(this, oldGoal, newGoal);
		}

		public virtual ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
		{
			return ENPCJobPathingProblemResult.ShowPathError;
		}
	}
}
