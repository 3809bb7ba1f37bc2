/*
 * Makes each item type with a "playersapling" behaviour grow into a tree after a random delay.
 * Once item types are defined, Callbacks reads each such behaviour into a PlayerSaplingConfig and
 * registers one PlayerSaplings manager for that type. The manager attaches a PlayerSaplingEntity
 * to the chunk whenever that block is placed or loaded, and drops it when the block changes away.
 * Each entity counts down its remaining growth hours in random steps, saves its owner and hours
 * left, and at zero places a taiga or temperate tree through block change requests.
 */
using BlockEntities.Implementations;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using Welremex;
using static TerrainGeneration2.TerrainGenerator2;
using static TerrainGeneration2.TerrainGenerator2.Tile;

namespace BlockEntities.Implementations
{
	public class PlayerSaplings : ILoadedWithDataByPositionType, IChangedWithType, ISingleBlockEntityMapping, IEntityManager
	{
		public PlayerSaplingConfig Config;
		public ItemTypes.ItemType TypeToRegister { get
		{
			return Config.SaplingType;
		} }

		public class Callbacks : IAfterItemTypesDefined, IModCallbackConsumer
		{
			public Welremex.Collections.StructList<PlayerSaplings> Managers;
			public void AfterItemTypesDefined()
			{
				Managers = new Welremex.Collections.StructList<PlayerSaplings>(10);
				foreach(ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values)
				{
					// Any missing key falls back to its default: 18 to 23 growth hours and a
					// height of 3.5 to 8 blocks.
					if (type.HasBehaviour("playersapling", out JObject js))
					{
						// A bad behaviour only logs and skips that type, so the other sapling
						// types still register.
						try
						{
							PlayerSaplings manager =new PlayerSaplings(new PlayerSaplingConfig(
								type,
								js.GetAsOrDefault<float>("growthTimeMin", 18f),
								js.GetAsOrDefault<float>("growthTimeMax", 23f),
								js.GetAsOrDefault<float>("heightMin", 3.5f),
								js.GetAsOrDefault<float>("heightMax", 8f)
							));
							ServerManager.BlockEntityCallbacks.RegisterEntityManager(manager);
						}
						catch(System.Exception e)
						{
							Log.WriteException("exception parsing playersapling for type " + type.Name + ":", e);
						}
					}
				}
			}
		}

		public PlayerSaplings(PlayerSaplingConfig config)
		{
			this.Config = config;
		}

		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			// Removal runs before the add, so replacing a sapling with a sapling drops the old
			// entry and starts a fresh growth time.
			if(typeOld == Config.SaplingType && chunk.TryGetEntities(out var entities))
			{
				entities.Remove(blockPosition);
			}
			if(typeNew == Config.SaplingType)
			{
				// An origin that resolves to no colony leaves the sapling unowned, so the grown
				// tree is later placed as automatic world generation.
				requestOrigin.TryResolveToColony(out var colony);
				chunk.GetOrAllocateEntities().Add(blockPosition, new PlayerSaplingEntity(this, Random.NextFloat(Config.GrowthTimeHoursMin, Config.GrowthTimeHoursMax), true, colony));
			}
		}

		public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
		{
			Colony owner = null;
			float growth = 0.0f;
			// A null reader means no saved data exists for this position, so growth starts fresh.
			if(reader == null)
			{
				//type isn't in map, so create new
				growth = Random.NextFloat(Config.GrowthTimeHoursMin, Config.GrowthTimeHoursMax);
			}
			else
			{
				// This reads the fields in the order SerializeToBytes writes them: a
				// variable-length owner ID, with -1 for none, then the hours left.
				int ownerID = reader.ReadVariableInt();
				if(ownerID >= 0)
				{
					owner = ServerManager.ColonyTracker.Get(new ColonyID(ownerID));
				}
				growth = reader.ReadF32();
			}
			chunk.GetOrAllocateEntities().Add(blockPosition, new PlayerSaplingEntity(this, growth, true, owner));
		}

		public class PlayerSaplingEntity : IBlockEntityUpdatable, IBlockEntity, IBlockEntitySerializable, IBlockEntityKeepLoaded
		{
			public Colony Owner;
			public PlayerSaplings Tracker;
			public float GrowthLeft;
			public bool IsUpdating;
			public PlayerSaplingEntity(PlayerSaplings tracker, float growthHoursLeft, bool isUpdating, Colony owner)
			{
				Tracker = tracker;
				GrowthLeft = growthHoursLeft;
				IsUpdating = isUpdating;
				Owner = owner;
			}
			/// <summary>
			/// The first check uses the same random range as each growth step, which spreads
			/// saplings' updates apart.
			/// </summary>
			public ServerTimeStamp GetFirstUpdate()
			{
				return ServerTimeStamp.Now.Add(ServerTimeSpan.FromRandom(14000, 24000));
			}

			public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
			{
				// timeScale is the seconds per growth hour. With a GameTimeScale of 60 it is 60,
				// so 20 hours left gives 1200 s, and an 18 s step uses 0.3 hours.
				float timeScale = 3600f / ServerManager.ServerSettings.Time.GameTimeScale;
				float timeLeft = GrowthLeft * timeScale;
				ServerTimeSpan randomTime = ServerTimeSpan.FromRandom(14000, 24000);
				// The clamp makes the last step end exactly at maturity. The next update is
				// scheduled timeUsed seconds after this one.
				float timeUsed = Math.Min(timeLeft, randomTime.Seconds);
				float hoursUsed = timeUsed / timeScale;
				GrowthLeft = Math.Max(0f, GrowthLeft - hoursUsed);
				// Marking the chunk dirty lets the lowered GrowthLeft be saved.
				chunk.SetDirty();
				if(GrowthLeft > 0.001f)
				{
					nextUpdate = timeUpdate.Add(ServerTimeSpan.FromSeconds(timeUsed));
					return EUpdatableBlockEntityResult.KeepUpdating;
				}
				//grown
				float height = 3.5f;
				ushort logType, leafType;
				if(ServerManager.TerrainGenerator is TerrainGeneration2.ITerrainGenerator2 generator2)
				{
					generator2.GetLocationData(blockPosition,
						out float _,	out float _, out float _,
						out leafType, out logType, out height
					);
				}
				else
				{
					ServerManager.TerrainGenerator.GetLocationData(blockPosition,
						out float _, out float _, out float _,
						out leafType, out logType
					);
				}
				// The minimum of three uniform draws leans toward HeightMin. For example, draws of
				// 6.1, 4.2 and 7.0 give 4.2.
				if(height < Tracker.Config.HeightMin)
				{
					//less than min, but add some randomness to it
					float randomOne = Random.NextFloat(Tracker.Config.HeightMin, Tracker.Config.HeightMax);
					float randomTwo = Random.NextFloat(Tracker.Config.HeightMin, Tracker.Config.HeightMax);
					float randomThree = Random.NextFloat(Tracker.Config.HeightMin, Tracker.Config.HeightMax);
					//pick minimum height
					height = Math.Min(randomOne, Math.Min(randomTwo, randomThree));
				}
				else if(height > Tracker.Config.HeightMax)
				{
					height = Tracker.Config.HeightMax;
				}
				// The scan starts two blocks up. The first block that is neither air nor leaves
				// caps the height just below it, but never under 3.5. A block at i=5 gives 4.5,
				// and one at i=2 gives 3.5.
				for(int i = 2; i < height; i++)
				{
					//check for weird tree shapes
					if(World.TryGetTypeAt(blockPosition.Add(0, i, 0), out ItemTypes.ItemType type) && type != BlockTypes.BuiltinBlocks.Types.air && !type.HasBehaviour("leaves"))
					{
						height = Math.Max(i - 0.5f, 3.5f);
						break;
					}
				}
				// The generators collect their edits in managed instead of writing to the world,
				// so each edit can go through TryChangeBlock below.
				TerrainGeneration2.TerrainGenerator2.PostProcessBlocksManaged managed = new TerrainGeneration2.TerrainGenerator2.PostProcessBlocksManaged();
				// Taiga logs get the taiga shape. Every other log type gets the temperate shape
				// with berry bushes.
				if(logType == BlockTypes.BuiltinBlocks.Indices.logtaiga)
				{
					Generator.SpawnTaiga<TerrainGeneration2.TerrainGenerator2.PostProcessBlocksManaged, Generator.FitCheckDummy>((Unity.Mathematics.int3)blockPosition, ref managed, logType, leafType, height);
				}
				else
				{
					Generator.SpawnTemperate<TerrainGeneration2.TerrainGenerator2.PostProcessBlocksManaged, Generator.FitCheckDummy>((Unity.Mathematics.int3)blockPosition, ref managed, logType, leafType, BlockTypes.BuiltinBlocks.Indices.berrybush, height);
				}
				Welremex.Collections.Hashmap<Unity.Mathematics.int3, ushort>.PairEnumerator e = managed.Edits.GetPairEnumerator();
				while(e.MoveNext())
				{
					Vector3Int position = new Vector3Int(e.Current.Item1);
					// The sapling type is passed for the sapling's own position and air for every
					// other position, ahead of the new block type.
					ItemTypes.ItemType set = position == blockPosition ? Tracker.Config.SaplingType : BlockTypes.BuiltinBlocks.Types.air;
					EServerChangeBlockResult result = ServerManager.TryChangeBlock(position, set, ItemTypes.GetType(e.Current.Item2), Owner == null ? BlockChangeRequestOrigin.AutomaticWorldGen() : Owner, ESetBlockFlags.Default);
					// The first permission refusal stops all further edits, and edits already made
					// stay in place. Other results let the loop go on.
					if(result == EServerChangeBlockResult.IsRestricted || result == EServerChangeBlockResult.IsNotClaimed || result == EServerChangeBlockResult.PlayerNotInColony)
					{
						break;
					}
				}
				// The entity stops updating once the tree is placed, whatever the edits returned.
				nextUpdate = default;
				IsUpdating = false;
				return EUpdatableBlockEntityResult.StopUpdating;
			}

			public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
			{
				// Keeping the chunk loaded lets growth go on while no player is nearby.
				return EKeepChunkLoadedResult.YesLong;
			}

			public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
			{
				builder.WriteVariable(Owner == null ? -1 : Owner.ColonyID.Value);
				builder.Write(GrowthLeft);
				return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
			}
		}

		/// <summary>
		/// One immutable config is shared by the manager and, through Tracker, by all its entities.
		/// </summary>
		public readonly struct PlayerSaplingConfig
		{
			public readonly ItemTypes.ItemType SaplingType;
			public readonly float GrowthTimeHoursMin;
			public readonly float GrowthTimeHoursMax;
			public readonly float HeightMin;
			public readonly float HeightMax;
			public PlayerSaplingConfig(ItemTypes.ItemType saplingType, float growthTimeHoursMin, float growthTimeHoursMax, float heightMin, float heightMax)
			{
				SaplingType = saplingType;
				GrowthTimeHoursMin = growthTimeHoursMin;
				GrowthTimeHoursMax = growthTimeHoursMax;
				HeightMin = heightMin;
				HeightMax = heightMax;
			}
		}
	}
}
