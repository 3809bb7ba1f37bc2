/*
 * Grows bookcase blocks through ordered stages over game time and lets them be stepped back down.
 * At startup, Callbacks reads the bookcase behaviour of every item type into one manager per type
 * and groups managers by landmark name. It registers each landmark, then registers the managers as
 * block-entity handlers. Placing a stage block creates a BookcaseEntity holding the owning colony
 * and the hours grown; its update loop swaps the block to the next stage when a threshold is
 * passed, and TryConsumeGrowth steps it down again. The colony id and hours are saved and read
 * back in the same order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using System;
using System.Collections.Generic;
using System.Linq;
using AI;

namespace BlockEntities.Implementations
{
	/// <summary>
	/// Tracks The book growth stages, and the position of all bookcases
	/// </summary>
	public class Bookcases : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
	{
		/// <summary>
		/// Reference to the landmark to add all positions to, must be set after landmark registering
		/// </summary>
		public AI.LandmarkType LandmarkType;

		/// <summary>
		/// Ordered stages whose NextStageGrowthHoursAccumulated is a running total: stage i starts
		/// at stage i-1's threshold. Reaching a stage whose threshold is not positive stops
		/// updates.
		/// </summary>
		public Bookcases.GrowthStage[] Stages;

		/// <summary>
		/// Millisecond bounds of the random update interval; Callbacks passes 14000 and 24000.
		/// </summary>
		public int MillisecondsBetweenUpdatesMin;

		public int MillisecondsBetweenUpdatesMax;

		public IEnumerable<ItemTypes.ItemType> TypesToRegister
		{
			get
			{
				return from stage in this.Stages
					   select stage.Type;
			}
		}

		public Bookcases(Bookcases.GrowthStage[] stages, int msBetweenUpdatesMin, int msBetweenUpdatesMax)
		{
			this.Stages = stages;
			this.MillisecondsBetweenUpdatesMin = msBetweenUpdatesMin;
			this.MillisecondsBetweenUpdatesMax = msBetweenUpdatesMax;
		}

		public ServerTimeSpan GetRandomUpdateDelay()
		{
			return ServerTimeSpan.FromRandom(this.MillisecondsBetweenUpdatesMin, this.MillisecondsBetweenUpdatesMax);
		}

		/// <summary>
		/// Finds the old and new stage indices by reference. A non-stage block becoming a stage
		/// gets a fresh entity. A stage-to-stage swap does nothing, so an existing entity keeps its
		/// state. A stage becoming a non-stage drops the entity.
		/// </summary>
		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			int oldStageIndex = -1;
			int newStageIndex = -1;
			for (int i = 0; i < this.Stages.Length; i++)
			{
				ItemTypes.ItemType type = this.Stages[i].Type;
				if (type == typeOld)
				{
					oldStageIndex = i;
				}
				if (type == typeNew)
				{
					newStageIndex = i;
				}
			}
			if (newStageIndex >= 0)
			{
				if (oldStageIndex < 0)
				{
					// For example, placing stage 2 directly when stage 1's threshold is 10 starts
					// growth at 10 hours, as if the block had grown there.
					float wallAccumulated = (newStageIndex == 0) ? 0f : this.Stages[newStageIndex - 1].NextStageGrowthHoursAccumulated;
					// If neither the colony origin nor the player's active colony is available, no
					// entity is created.
					Colony colony = requestOrigin.AsColony ?? requestOrigin.AsPlayer?.ActiveColony;
					if (colony != null)
					{
						chunk.GetOrAllocateEntities().Add(blockPosition, new Bookcases.BookcaseEntity(colony, this, this.Stages[newStageIndex], wallAccumulated));
						return;
					}
				}
			}
			else
			{
				BlockEntityTracker.EntityChunk entityChunk;
				if (oldStageIndex >= 0 && chunk.TryGetEntities(out entityChunk))
				{
					entityChunk.Remove(blockPosition);
				}
			}
		}

		/// <summary>
		/// Reads fields in the order SerializeToBytes writes them: colony id, then hours grown.
		/// </summary>
		public void OnLoadedWithDataPosition(Chunk chunk, Welremex.Vector3Int blockPosition, ushort type, ByteReader reader)
		{
			Colony colony;
			// With no saved data, a nearby colony is adopted through recovery with a range
			// argument of 200, and growth restarts at 0. If recovery fails, the block gets no
			// entity.
			if (reader == null)
			{
				Colony recoveredColony;
				int distance;
				if (!ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out recoveredColony, out distance))
				{
					return;
				}
				colony = recoveredColony;
				Welremex.Log.WriteWarning(string.Format("Loading bookcase type with no colony attached at {0}, recovering colony {1}", blockPosition, recoveredColony.Name));
			}
			else
			{
				colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
			}
			float growthAccumulated = (reader != null) ? reader.ReadF32() : 0f;
			Bookcases.GrowthStage stage;
			if (this.TryGetStage(ItemTypes.GetType(type), out stage))
			{
				chunk.GetOrAllocateEntities().Add(blockPosition, new Bookcases.BookcaseEntity(colony, this, stage, growthAccumulated));
			}
		}

		/// <summary>
		/// Outputs 0 on failure, which is also a valid index, so callers must check the return
		/// value.
		/// </summary>
		public bool TryGetStageIndex(ItemTypes.ItemType type, out int stage)
		{
			for (int i = 0; i < this.Stages.Length; i++)
			{
				if (this.Stages[i].Type == type)
				{
					stage = i;
					return true;
				}
			}
			stage = 0;
			return false;
		}

		public bool TryGetStage(ItemTypes.ItemType type, out Bookcases.GrowthStage stage)
		{
			for (int i = 0; i < this.Stages.Length; i++)
			{
				if (this.Stages[i].Type == type)
				{
					stage = this.Stages[i];
					return true;
				}
			}
			stage = default(Bookcases.GrowthStage);
			return false;
		}

		/// <summary>
		/// Stops one short of the end, so the last stage never has a next stage.
		/// </summary>
		public bool TryGetNextStage(Bookcases.GrowthStage stage, out Bookcases.GrowthStage nextStage)
		{
			for (int i = 0; i < this.Stages.Length - 1; i++)
			{
				if (this.Stages[i].Type == stage.Type)
				{
					nextStage = this.Stages[i + 1];
					return true;
				}
			}
			nextStage = default(Bookcases.GrowthStage);
			return false;
		}

		#region Internal Classes
		/// <summary>
		/// Per-block state, with GrowthAccumulated in game hours measured against the cumulative
		/// thresholds in Stages.
		/// </summary>
		public class BookcaseEntity : IBlockEntityUpdatable, IBlockEntity, IBlockEntitySerializable, IBlockEntityKeepLoaded
		{
			public Colony Owner;

			public Bookcases Tracker;

			public Bookcases.GrowthStage Stage;

			public float GrowthAccumulated;

			/// <summary>
			/// Whether updates are scheduled; TryConsumeGrowth uses it to restart updates that had
			/// stopped.
			/// </summary>
			public bool IsUpdating;

			public BookcaseEntity(Colony owner, Bookcases tracker, Bookcases.GrowthStage stage, float growthAccumulated)
			{
				this.Owner = owner;
				this.Tracker = tracker;
				this.Stage = stage;
				this.GrowthAccumulated = growthAccumulated;
				this.IsUpdating = true;
			}

			/// <summary>
			/// The first update lands at a random point within the manager's interval from now.
			/// </summary>
			public ServerTimeStamp GetFirstUpdate()
			{
				return ServerTimeStamp.Now.Add(this.Tracker.GetRandomUpdateDelay());
			}

			/// <summary>
			/// Each tick credits, in advance, the game hours the coming wait covers. It then either
			/// reschedules after that wait or advances the stage.
			/// </summary>
			public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Welremex.Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
			{
				// Real seconds per game hour; with a time scale of 60, one game hour is 60
				// seconds.
				float secondsPerGameHour = 3600f / ServerManager.ServerSettings.Time.GameTimeScale;
				// Waits just past the threshold (+0.001 h), capped by a random interval. For
				// example, at scale 60 with threshold 10 and 9.5 hours grown, the remaining 0.501
				// h is 30.06 s. With a random 18 s the wait is 18 s, and 0.3 h is credited, giving
				// 9.8.
				float delaySeconds = 
					Welremex.Math.Min(
						Welremex.Math.Max(0f, this.Stage.NextStageGrowthHoursAccumulated - this.GrowthAccumulated + 0.001f) * secondsPerGameHour,
						this.Tracker.GetRandomUpdateDelay().Seconds
				);
				float hoursGrown = delaySeconds / secondsPerGameHour; //reverse the scaling
				this.GrowthAccumulated += hoursGrown;
				// Hours changed, so the chunk is marked for saving.
				chunk.SetDirty();
				if (this.GrowthAccumulated < this.Stage.NextStageGrowthHoursAccumulated)
				{
					nextUpdate = timeUpdate.Add(ServerTimeSpan.FromSeconds(delaySeconds));
					return EUpdatableBlockEntityResult.KeepUpdating;
				}
				Bookcases.GrowthStage nextStage;
				// On reaching the threshold, swaps the block to the next stage as a change by the
				// owning colony.
				if (this.Tracker.TryGetNextStage(this.Stage, out nextStage))
				{
					EServerChangeBlockResult changeResult = ServerManager.TryChangeBlock(blockPosition, this.Stage.Type, nextStage.Type, new BlockChangeRequestOrigin(this.Owner, ESetBlockFlags.None), ESetBlockFlags.Default);
					switch (changeResult)
					{
					// A cancelled swap, or a result that logs a warning, leaves Stage unchanged
					// and falls through to stop updating.
					case EServerChangeBlockResult.CancelledByCallback:
						break;
					case EServerChangeBlockResult.ChunkNotReady:
					case EServerChangeBlockResult.UnexpectedOldType:
						Log.WriteWarning(string.Format("Unexpected result {0} changing Bookcase min type {1} to {2}", changeResult, this.Stage.Type.Name, nextStage.Type.Name));
						break;
					case EServerChangeBlockResult.Success:
					default:
						// Success, or any unlisted result, adopts the next stage. Updating
						// continues only if that stage has a positive threshold.
						this.Stage = nextStage;
						if (this.Stage.NextStageGrowthHoursAccumulated > 0f)
						{
							nextUpdate = timeUpdate.Add(ServerTimeSpan.FromSeconds(delaySeconds));
							return EUpdatableBlockEntityResult.KeepUpdating;
						}
						nextUpdate = default(ServerTimeStamp);
						this.IsUpdating = false;
						return EUpdatableBlockEntityResult.StopUpdating;
					}
				}
				// With no next stage or a failed swap, updates stop until TryConsumeGrowth
				// restarts them.
				nextUpdate = default(ServerTimeStamp);
				this.IsUpdating = false;
				return EUpdatableBlockEntityResult.StopUpdating;
			}

			public EKeepChunkLoadedResult OnKeepChunkLoaded(Welremex.Vector3Int blockPosition)
			{
				return EKeepChunkLoadedResult.YesLong;
			}

			/// <summary>
			/// Writes the colony id as a variable-length int, then the hours as a float; the loader
			/// reads them in this order.
			/// </summary>
			public ESerializeEntityResult SerializeToBytes(Chunk chunk, Welremex.Vector3Byte blockPosition, Welremex.ByteBuilder builder)
			{
				builder.WriteVariable(this.Owner.ColonyID.Value);
				builder.Write(this.GrowthAccumulated);
				return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
			}

			/// <summary>
			/// Moves the block down one stage and removes that stage's span of hours. With
			/// thresholds 4, 10, 0 and 10.2 hours at stage 2, the block becomes stage 1 with 10.2 -
			/// (10 - 4) = 4.2 hours. Returns false at stage 0 or when the block change fails.
			/// </summary>
			public bool TryConsumeGrowth(Welremex.Vector3Int blockPosition, Chunk chunk)
			{
				int stageIndex;
				if (!this.Tracker.TryGetStageIndex(this.Stage.Type, out stageIndex))
				{
					return false;
				}
				if (stageIndex == 0)
				{
					return false;
				}
				Bookcases.GrowthStage lowerStage = this.Tracker.Stages[stageIndex - 1];
				var blockChangeRequestOrigin = new BlockChangeRequestOrigin(Owner, ESetBlockFlags.None);
				EServerChangeBlockResult changeResult = ServerManager.TryChangeBlock(blockPosition, this.Stage.Type, lowerStage.Type, blockChangeRequestOrigin, ESetBlockFlags.Default);
				switch (changeResult)
				{
				case EServerChangeBlockResult.ChunkNotReady:
				case EServerChangeBlockResult.UnexpectedOldType:
					Welremex.Log.WriteWarning(string.Format("Unexpected result {0} changing Bookcase type {1} to {2}", changeResult, this.Stage.Type.Name, lowerStage.Type.Name));
					// Failure paths reset growth to 0 rather than keeping the old total.
					this.GrowthAccumulated = 0f;
					return false;
				case EServerChangeBlockResult.Success:
					float lowerStageStartHours = (stageIndex >= 2) ? Tracker.Stages[stageIndex - 2].NextStageGrowthHoursAccumulated : 0f;
					this.GrowthAccumulated -= lowerStage.NextStageGrowthHoursAccumulated - lowerStageStartHours;
					this.Stage = lowerStage;
					break;
				case EServerChangeBlockResult.CancelledByCallback:
					this.GrowthAccumulated = 0f;
					return false;
				}
				chunk.SetDirty();
				// Updates may have stopped at the top stage, so they are restarted after stepping
				// down.
				if (!this.IsUpdating)
				{
					this.IsUpdating = true;
					chunk.GetEntities().RestartUpdating(blockPosition, this);
				}
				return true;
			}
		}

		public class Callbacks : ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IModCallbackConsumer
		{
			/// <summary>
			/// One entry of the behaviour's stages array: a threshold in hours and an item type
			/// name.
			/// </summary>
			public struct Stage
			{
				public float growthhours;
				public string type;
			}

			/// <summary>
			/// The attributes name this callback and declare its ordering relative to tracker
			/// creation and job registration.
			/// </summary>
			[ModLoader.ModCallback("bookcase_registers")]
			[ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
			[ModLoader.ModCallbackProvidesFor("welremex.blocknpcs.registerjobs")]
			public void AfterItemTypesDefined()
			{
				Dictionary<string, Bookcases.BookcaseLandmarkSettings> settingsByLandmark = new Dictionary<string, Bookcases.BookcaseLandmarkSettings>();
				List<Bookcases> allBookcases = new List<Bookcases>();
				foreach (ItemTypes.ItemType itemType in ItemTypes._TypeByUShort.Values)
				{
					// A config error is logged and skips only that item type.
					try
					{
						JObject bookcaseConfig;
						if (itemType.HasBehaviour("bookcase", out bookcaseConfig))
						{
							string landmarkName = bookcaseConfig.Value<string>("landmarktype");
							Bookcases.BookcaseLandmarkSettings bookcaseLandmarkSettings;
							// Item types sharing a landmarktype name share one settings object,
							// and therefore one landmark.
							if (!settingsByLandmark.TryGetValue(landmarkName, out bookcaseLandmarkSettings))
							{
								bookcaseLandmarkSettings = new Bookcases.BookcaseLandmarkSettings
								{
									Name = landmarkName
								};
								settingsByLandmark[landmarkName] = bookcaseLandmarkSettings;
							}
							Bookcases.Callbacks.Stage[] configStages = Welremex.JSONHelper.ToObject<Bookcases.Callbacks.Stage[]>(bookcaseConfig["stages"]);
							Bookcases.GrowthStage[] growthStages = new Bookcases.GrowthStage[configStages.Length];
							// Stage order follows the config array, and Index records each
							// position.
							for (int i = 0; i < configStages.Length; i++)
							{
								growthStages[i] = new Bookcases.GrowthStage
								{
									NextStageGrowthHoursAccumulated = configStages[i].growthhours,
									Index = i,
									Type = ItemTypes.GetType(configStages[i].type)
								};
							}
							// One manager per item type that has the behaviour, updating every 14
							// to 24 seconds.
							Bookcases bookcases = new Bookcases(growthStages, 14000, 24000);
							bookcaseLandmarkSettings.Managers.Add(bookcases);
							allBookcases.Add(bookcases);
						}
					}
					catch (Exception ex)
					{
						Log.WriteException("Error parsing bookcase config for type " + itemType.Name, ex);
					}
				}
				// Landmarks are registered only after all configs are read, so each one sees every
				// manager bound to its name. The registered type is then copied to those managers.
				foreach (Bookcases.BookcaseLandmarkSettings landmarkSettings in settingsByLandmark.Values)
				{
					landmarkSettings.RegisteredType = ServerManager.PathingManager.LandmarkManager.RegisterLandmark(landmarkSettings);
					foreach (Bookcases manager in landmarkSettings.Managers)
					{
						manager.LandmarkType = landmarkSettings.RegisteredType;
					}
				}
				// All managers are registered as entity handlers together at the end.
				ServerManager.BlockEntityCallbacks.RegisterEntityManager(allBookcases.ToArray());
			}
		}

		public class BookcaseLandmarkSettings : ILandmarkSettings
		{
			public string Name { get; set; }

			/// <summary>
			/// Reference to the landmark to add all positions to, must be set after landmark registering
			/// </summary>
			public LandmarkType RegisteredType { get; set; }

			/// <summary>
			/// Neighbours and lower neighbours may reach the landmark; the block itself and its top
			/// may not.
			/// </summary>
			public bool AllowSelfAccess
			{
				get { return false; }
			}

			public bool AllowNeighbourAccess
			{
				get { return true; }
			}

			public bool AllowLowNeighbourAccess
			{
				get { return true; }
			}

			public bool AllowTopAccess
			{
				get { return false; }
			}

			public List<Bookcases> Managers { get; } = new List<Bookcases>();

			/// <summary>
			/// Binds the landmark to every stage type of every manager sharing this name.
			/// </summary>
			public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
			{
				return from man in Managers
					   from stage in man.Stages
					   select stage.Type;
			}
		}
		#endregion

		/// <summary>
		/// One growth stage; see Stages for how thresholds accumulate.
		/// </summary>
		public struct GrowthStage
		{
			public ItemTypes.ItemType Type;

			public float NextStageGrowthHoursAccumulated;

			public int Index;
		}
	}
}
