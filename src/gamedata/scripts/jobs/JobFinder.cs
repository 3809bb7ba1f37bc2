/*
 * Assigns a colony's jobs to its laborers. Jobs are grouped by NPC type in a sorted list, and each
 * group holds its job list, an optional count of how many jobs are switched on, and cached open
 * and filled counts. Registering or removing jobs, and the callbacks for job changes, deaths and
 * recruitment, mark those caches or the cached laborer count stale. Update then calls TryMatchJobs
 * whenever something changed or a randomized timer ran out: it strips workers from over-filled
 * types and hands free laborers to the least-filled type. The activated counts and the
 * auto-recruit flag are saved to and loaded from the colony JSON.
 */
using System;
using System.Collections.Generic;
using static ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Welremex.Collections;

namespace Jobs
{
	public class JobFinder
	{
		/// <summary>
		/// Routes mod-loader events to the colony's JobFinder: saving and loading delegate to Save
		/// and Load, while job changes, deaths and recruitment only clear cached counts so that
		/// later reads recompute them.
		/// </summary>
		private class Callbacks : IOnNPCJobChanged, IModCallbackConsumer, IOnSavingColony, IOnLoadingColony, IOnNPCDied, IOnNPCRecruited
		{
			[ModCallback("savejobfinder")]
			public void OnSavingColony(Colony colony, JObject json)
			{
				colony.JobFinder.Save(json);
			}

			[ModCallback("loadjobfinder")]
			public void OnLoadingColony(Colony colony, JObject json)
			{
				colony.JobFinder.Load(json);
			}

			[ModCallback("welremex.server.refundrecruitement")]
			public void OnNPCJobChanged(ValueTuple<NPCBase, IJob, IJob> data)
			{
				if (data.Item1 != null)
				{
					JobFinder jobFinder = data.Item1.Colony.JobFinder;
					if (data.Item2 != null)
					{
						jobFinder.SetDitry(data.Item2.NPCType);
					}
					else
					{
						jobFinder.SetDirtyLaborerCount();
					}
					if (data.Item3 != null)
					{
						jobFinder.SetDitry(data.Item3.NPCType);
					}
					else
					{
						jobFinder.SetDirtyLaborerCount();
					}
				}
			}

			[ModCallback("welremex.server.jobfinderdirty")]
			public void OnNPCDied(NPCBase npc)
			{
				// For a laborer, SetJobTypeDirty clears the laborer cache rather than a per-type
				// entry.
				npc.Colony.JobFinder.SetDitry(npc.NPCType);
			}

			[ModCallback("welremex.server.jobfinderdirty")]
			public void OnNPCRecruited(NPCBase npc)
			{
				npc.Colony.JobFinder.SetDirtyLaborerCount();
			}
		}

		/// <summary>
		/// Held as a struct field of JobFinder and changed in place. PerJobData stays null until
		/// the first job is added or a config is loaded, and every method here checks for that.
		/// </summary>
		public struct JobData
		{
			public Welremex.Collections.SortedList<NPCType, NPCTypeJobData> PerJobData;

			/// <summary>
			/// Null means stale; GetLaborerCount refills it from colony.LaborerCount on the next
			/// read.
			/// </summary>
			public int? CachedLaborerCount;

			public void Save(JObject root)
			{
				if (PerJobData == null)
				{
					return;
				}
				// Flat array of alternating type id and activated count, e.g. [3, 5, 7, 0] for
				// type 3 with 5 jobs on and type 7 with none. Types whose config is unset are
				// skipped, and the key is written only if at least one pair exists.
				JArray jobConfig = new JArray();
				for (int i = 0; i < PerJobData.Count; i++)
				{
					int? activatedJobsConfig = PerJobData.GetValueAtIndexRef(i).ActivatedJobsConfig;
					if (activatedJobsConfig.HasValue)
					{
						ushort type = PerJobData.GetKeyAtIndexRef(i).Type;
						jobConfig.Add(type);
						jobConfig.Add(activatedJobsConfig.Value);
					}
				}
				if (jobConfig.Count > 0)
				{
					root["jobconfig"] = jobConfig;
				}
			}

			public void Load(JObject root)
			{
				// Entries built here carry only the activated count and no jobs. Jobs registered
				// later through AddJobLoaded join them without raising that count. If the key is
				// missing or empty, PerJobData is left as it was.
				if (root.TryGetValue("jobconfig", out JArray jobConfig) && jobConfig.Count != 0)
				{
					PerJobData = new Welremex.Collections.SortedList<NPCType, NPCTypeJobData>(jobConfig.Count / 2);
					for (int i = 0; i < jobConfig.Count; i += 2)
					{
						ushort type = (ushort)jobConfig[i];
						int activatedJobsConfig = (int)jobConfig[i + 1];
						PerJobData.AddIfUnique(new NPCType(type), new NPCTypeJobData(activatedJobsConfig));
					}
				}
			}

			public int GetLaborerCount(Colony colony)
			{
				if (!CachedLaborerCount.HasValue)
				{
					CachedLaborerCount = new int?(colony.LaborerCount);
				}
				return CachedLaborerCount.Value;
			}

			public void SetJobTypeDirty(NPCType type)
			{
				// A laborer type resets the colony-wide laborer cache instead of a per-type entry.
				if (type.IsLaborer)
				{
					CachedLaborerCount = null;
				}
				else if (PerJobData != null)
				{
					if (PerJobData.Contains(type, out int atIndex))
					{
						PerJobData.GetValueAtIndexRef(atIndex).SetDirty();
					}
				}
			}

			public void AddJobNew(IJob job)
			{
				if (PerJobData == null)
				{
					PerJobData = new Welremex.Collections.SortedList<NPCType, NPCTypeJobData>(4);
				}
				NPCType npcType = job.NPCType;
				int atIndex;
				// On a miss, the index from Contains is handed to Add as the insert position in
				// the sorted list.
				if (PerJobData.Contains(npcType, out atIndex))
				{
					PerJobData.GetValueAtIndexRef(atIndex).AddJobNew(job);
				}
				else
				{
					NPCTypeJobData typeJobData = default(NPCTypeJobData);
					typeJobData.AddJobNew(job);
					PerJobData.Add(npcType, typeJobData, atIndex);
				}
			}

			/// <summary>
			/// Unlike AddJobNew, this never raises the activated count, so a loaded config is not
			/// inflated by jobs being re-registered at load time.
			/// </summary>
			public void AddJobLoaded(IJob job)
			{
				if (PerJobData == null)
				{
					PerJobData = new Welremex.Collections.SortedList<NPCType, NPCTypeJobData>(4);
				}
				NPCType npcType = job.NPCType;
				int atIndex;
				if (PerJobData.Contains(npcType, out atIndex))
				{
					PerJobData.GetValueAtIndexRef(atIndex).AddJobLoaded(job);
				}
				else
				{
					NPCTypeJobData typeJobData = default(NPCTypeJobData);
					typeJobData.AddJobLoaded(job);
					PerJobData.Add(npcType, typeJobData, atIndex);
				}
			}

			public void RemoveJob(IJob job)
			{
				if (job.NPC != null)
				{
					job.NPC.ResetCooldown();
				}
				// When a type's last job goes, its entry is removed along with its activated
				// config.
				if (PerJobData != null && PerJobData.Contains(job.NPCType, out int atIndex))
				{
					ref NPCTypeJobData typeJobData = ref PerJobData.GetValueAtIndexRef(atIndex);
					typeJobData.RemoveJob(job);
					if (typeJobData.JobCount == 0)
					{
						PerJobData.RemoveAt(atIndex, 1);
					}
				}
			}

			/// <summary>
			/// Can be negative when laborers outnumber unfilled jobs; e.g. 5 unfilled and 2
			/// laborers gives 3, while 1 unfilled and 4 laborers gives -3.
			/// </summary>
			public int GetLaborerShortageCount(Colony owner)
			{
				return GetUnfilledJobsCount() - GetLaborerCount(owner);
			}

			public int GetUnfilledJobsCount()
			{
				if (PerJobData == null)
				{
					return 0;
				}
				int unfilledCount = 0;
				for (int i = 0; i < PerJobData.Count; i++)
				{
					ref NPCTypeJobData typeJobData = ref PerJobData.GetValueAtIndexRef(i);
					// GetActivatedCount falls back to JobCount when unset; e.g. 4 activated and 1
					// filled adds 3. A type filled past its activated count subtracts from the
					// total.
					unfilledCount += typeJobData.GetActivatedCount() - typeJobData.GetFilledJobCount();
				}
				return unfilledCount;
			}

			public void TryMatchJobs(Colony owner, out bool didChange)
			{
				didChange = false;
				// With no followers, there is nobody to move, so nothing changes.
				if (PerJobData == null || owner.FollowerCount == 0)
				{
					return;
				}
				int freeLaborerCount = GetLaborerCount(owner);
				for (int i = 0; i < PerJobData.Count; i++)
				{
					ref NPCTypeJobData typeJobData = ref PerJobData.GetValueAtIndexRef(i);
					// An unset config becomes "all jobs on", and a config above the current job
					// count is cut down to it, so the .Value reads below never see null.
					if (!typeJobData.ActivatedJobsConfig.HasValue)
					{
						typeJobData.ActivatedJobsConfig = typeJobData.JobCount;
					}
					if (typeJobData.ActivatedJobsConfig.Value > typeJobData.JobCount)
					{
						typeJobData.ActivatedJobsConfig = typeJobData.JobCount;
					}
					int filledJobCount = typeJobData.GetFilledJobCount();
					int activatedCount = typeJobData.ActivatedJobsConfig.Value;
					if (filledJobCount <= activatedCount)
					{
						continue;
					}
					// e.g. 5 filled with 3 activated clears the first 2 filled valid jobs in list
					// order. Each freed NPC then counts as a free laborer for the assignment loop
					// below.
					int excessCount = filledJobCount - activatedCount;
					typeJobData.SetDirty();
					ref StructList<IJob> jobs = ref typeJobData.Jobs;
					for (int j = 0; j < jobs.Count; j++)
					{
						ref IJob job = ref jobs.GetAt(j);
						if (job.IsValid && job.NPC != null)
						{
							didChange = true;
							job.NPC.ClearJob();
							excessCount--;
							freeLaborerCount++;
							if (excessCount == 0)
							{
								break;
							}
						}
					}
				}
				// Each pass picks the type with room whose (filled - 1) / activated is lowest. For
				// example, A at 1 of 4 scores 0/4 = 0 and B at 0 of 2 scores -1/2 = -0.5, so B is
				// chosen. On a tie, the earlier index wins because the comparison is strict.
				while (freeLaborerCount > 0)
				{
					int bestIndex = -1;
					float lowestFillRatio = float.MaxValue;
					for (int k = 0; k < PerJobData.Count; k++)
					{
						ref NPCTypeJobData candidateJobData = ref PerJobData.GetValueAtIndexRef(k);
						int candidateFilledCount = candidateJobData.GetFilledJobCount();
						int candidateActivatedCount = candidateJobData.ActivatedJobsConfig.Value;
						if (candidateFilledCount < candidateActivatedCount)
						{
							float fillRatio = (float)(candidateFilledCount - 1) / (float)candidateActivatedCount;
							if (fillRatio < lowestFillRatio)
							{
								lowestFillRatio = fillRatio;
								bestIndex = k;
							}
						}
					}
					// No type has room, so the method stops even if laborers remain.
					if (bestIndex < 0)
					{
						return;
					}
					NPCBase laborer = owner.FindLaborer();
					ref NPCTypeJobData bestJobData = ref PerJobData.GetValueAtIndexRef(bestIndex);
					ref StructList<IJob> bestJobs = ref bestJobData.Jobs;
					bool foundJob = false;
					for (int l = 0; l < bestJobs.Count; l++)
					{
						ref IJob openJob = ref bestJobs.GetAt(l);
						if (openJob.IsValid && openJob.NPC == null)
						{
							didChange = true;
							laborer.TakeJob(openJob);
							freeLaborerCount--;
							// Clears the cache so the next pass recounts this type's filled jobs.
							bestJobData.SetDirty();
							foundJob = true;
							break;
						}
					}
					// When the chosen type has no valid unassigned job, the loop stops with a
					// warning instead of picking the same index forever.
					if (!foundJob)
					{
						Log.WriteWarning("Bug; jobfinder internal consistency broken");
						return;
					}
				}
			}

			public void ExecuteAutoBalance(Colony owner)
			{
				if (PerJobData == null || PerJobData.Count == 0)
				{
					return;
				}
				int followerCount = owner.FollowerCount;
				int totalJobCount = 0;
				for (int i = 0; i < PerJobData.Count; i++)
				{
					ref NPCTypeJobData typeJobData = ref PerJobData.GetValueAtIndexRef(i);
					totalJobCount += typeJobData.JobCount;
				}
				// With enough followers for every job, all jobs are switched on.
				if (followerCount >= totalJobCount)
				{
					SetAllEnabled();
					return;
				}
				// Otherwise, activated counts start at zero and followers are handed out one at a
				// time to the type with the lowest activated/total ratio. With 3 followers, A with
				// 4 jobs and B with 2: A goes to 0.25, then B to 0.5, then A to 0.5, so A ends
				// with 2 and B with 1.
				SetAllDisabled();
				float[] fillResults = new float[PerJobData.Count];
				for (int j = 0; j < PerJobData.Count; j++)
				{
					ref NPCTypeJobData typeJobData = ref PerJobData.GetValueAtIndexRef(j);
					fillResults[j] = GetFillResult(0, typeJobData.JobCount);
				}
				for (int i = 0; i < followerCount; i++)
				{
					int lowestIndex = 0;
					float lowestFillResult = fillResults[0];
					for (int k = 1; k < fillResults.Length; k++)
					{
						if (fillResults[k] < lowestFillResult)
						{
							lowestFillResult = fillResults[k];
							lowestIndex = k;
						}
					}
					ref NPCTypeJobData lowestJobData = ref PerJobData.GetValueAtIndexRef(lowestIndex);
					int activatedCount = lowestJobData.ActivatedJobsConfig.Value;
					// Activated counts never exceed JobCount, so a full type can only be the
					// lowest when every type is full.
					if (activatedCount >= lowestJobData.JobCount)
					{
						break;
					}
					lowestJobData.ActivatedJobsConfig = ++activatedCount;
					fillResults[lowestIndex] = GetFillResult(activatedCount, lowestJobData.JobCount);
				}
			}

			/// <summary>
			/// Linear scan by key; an unknown type is ignored, and SetActivatedCount clamps the
			/// value to 0..JobCount.
			/// </summary>
			public void SetConfig(NPCType type, int val)
			{
				if (PerJobData == null)
				{
					return;
				}
				for (int i = 0; i < PerJobData.Count; i++)
				{
					if (PerJobData.GetKeyAtIndexRef(i) == type)
					{
						PerJobData.GetValueAtIndexRef(i).SetActivatedCount(val);
						break;
					}
				}
			}

			public void SetAllEnabled()
			{
				if (PerJobData == null)
				{
					return;
				}
				for (int i = 0; i < PerJobData.Count; i++)
				{
					ref NPCTypeJobData typeJobData = ref PerJobData.GetValueAtIndexRef(i);
					typeJobData.ActivatedJobsConfig = typeJobData.JobCount;
				}
			}

			public void SetAllDisabled()
			{
				if (PerJobData == null)
				{
					return;
				}
				for (int i = 0; i < PerJobData.Count; i++)
				{
					ref NPCTypeJobData typeJobData = ref PerJobData.GetValueAtIndexRef(i);
					typeJobData.ActivatedJobsConfig = 0;
				}
			}

			/// <summary>
			/// Always changed through refs from GetValueAtIndexRef; changing a copy would not reach
			/// the list.
			/// </summary>
			public struct NPCTypeJobData
			{
				public StructList<IJob> Jobs;

				/// <summary>
				/// Null means not configured: GetActivatedCount treats it as all jobs, and
				/// TryMatchJobs replaces it with JobCount.
				/// </summary>
				public int? ActivatedJobsConfig;

				private int? CachedOpenJobCount;

				private int? CachedFilledJobCount;

				public NPCTypeJobData(int activatedJobsConfig)
				{
					// Zeroes every field first, leaving Jobs unallocated until the first add.
					this = default(NPCTypeJobData);
					ActivatedJobsConfig = activatedJobsConfig;
				}

				public int JobCount => Jobs.Count;

				public void SetDirty()
				{
					CachedOpenJobCount = null;
					CachedFilledJobCount = null;
				}

				public int GetOpenJobCount()
				{
					if (!CachedOpenJobCount.HasValue)
					{
						RecalculateCache();
					}
					return CachedOpenJobCount.Value;
				}

				public int GetActivatedCount()
				{
					return ActivatedJobsConfig ?? JobCount;
				}

				public void SetActivatedCount(int val)
				{
					ActivatedJobsConfig = Welremex.Math.Clamp(val, 0, Jobs.Count);
				}

				public int GetFilledJobCount()
				{
					if (!CachedFilledJobCount.HasValue)
					{
						RecalculateCache();
					}
					return CachedFilledJobCount.Value;
				}

				/// <summary>
				/// Invalid jobs count as neither open nor filled; e.g. 5 jobs with 1 invalid and 2
				/// staffed give open 2 and filled 2.
				/// </summary>
				private void RecalculateCache()
				{
					int openCount = 0;
					int filledCount = 0;
					for (int i = 0; i < Jobs.Count; i++)
					{
						ref IJob job = ref Jobs.GetAt(i);
						if (job.IsValid)
						{
							if (job.NPC == null)
							{
								openCount++;
							}
							else
							{
								filledCount++;
							}
						}
					}
					CachedOpenJobCount = openCount;
					CachedFilledJobCount = filledCount;
				}

				public void AddJobNew(IJob job)
				{
					if (!Jobs.IsAllocated)
					{
						Jobs = new StructList<IJob>(4);
					}
					Jobs.Add(job);
					// A configured count grows with each new job, so a fully enabled type stays
					// fully enabled.
					if (ActivatedJobsConfig.HasValue)
					{
						ActivatedJobsConfig++;
					}
					SetDirty();
				}

				public void AddJobLoaded(IJob job)
				{
					if (!Jobs.IsAllocated)
					{
						Jobs = new StructList<IJob>(4);
					}
					Jobs.Add(job);
					SetDirty();
				}

				public void RemoveJob(IJob job)
				{
					SetDirty();
					for (int i = 0; i < Jobs.Count; i++)
					{
						if (Jobs.GetAt(i) == job)
						{
							// The count drops only if all jobs were on; e.g. 3 of 3 becomes 2 of
							// 2, while 2 of 3 stays 2.
							if (ActivatedJobsConfig.HasValue && ActivatedJobsConfig == Jobs.Count)
							{
								ActivatedJobsConfig--;
							}
							// Moves the last job into slot i, which changes the list order
							// TryMatchJobs uses when it releases workers.
							Jobs.RemoveSwapback(i);
							break;
						}
					}
				}
			}
		}

		public class ActiveMissingJobsData
		{
			public Dictionary<NPCType, int> WarnedJobs { get; set; }

			public Dictionary<NPCType, int> WarnedJobsNew { get; set; }

			public Dictionary<NPCType, InventoryItem> NPCToRecruitmentItem { get; set; }

			public List<IJob> OpenJobs { get; set; }

			public int WarnedDeficit { get; set; }

			public ActiveMissingJobsData()
			{
				OpenJobs = new List<IJob>(10);
				WarnedJobs = new Dictionary<NPCType, int>(5);
				WarnedJobsNew = new Dictionary<NPCType, int>(5);
				NPCToRecruitmentItem = new Dictionary<NPCType, InventoryItem>(5);
			}
		}

		private const int STEP_TIME_MIN = 2500;

		private const int STEP_TIME_MAX = 3500;

		public ServerTimeStamp NextCheck;

		public JobData JobsData;

		/// <summary>
		/// Set by every change; it forces the next eligible Update to run a match pass and send NPC
		/// data.
		/// </summary>
		public bool ChangesSinceLastCheck;

		public Colony Owner { get; protected set; }

		public int LaborerShortageCount => JobsData.GetLaborerShortageCount(Owner);

		public bool AutoRecruit { get; set; }

		public JobFinder(Colony owner)
		{
			Owner = owner;
			ChangesSinceLastCheck = false;
		}

		public void RegisterJobAdded(IJob job)
		{
			JobsData.AddJobNew(job);
			// The job is added first so the counts include it. It is then filled directly, and
			// only if that fails and AutoRecruit is on is a new laborer recruited for it.
			if (!TryFillJob(job) && AutoRecruit)
			{
				TryAutoRecruit(job);
			}
			ChangesSinceLastCheck = true;
		}

		public void RegisterJobLoaded(IJob job)
		{
			JobsData.AddJobLoaded(job);
			ChangesSinceLastCheck = true;
		}

		public void UnregisterJob(IJob job)
		{
			JobsData.RemoveJob(job);
			ChangesSinceLastCheck = true;
		}

		public void Update()
		{
			// Runs once at least two frames have passed since world initialization.
			if ((ChangesSinceLastCheck || NextCheck.IsPassed) && World.FramesSinceInitialization >= 2)
			{
				// The next check is rescheduled before matching, with a random delay between
				// STEP_TIME_MIN and STEP_TIME_MAX.
				NextCheck = ServerTimeStamp.Now.Add(Welremex.Random.Next(STEP_TIME_MIN, STEP_TIME_MAX));
				JobsData.TryMatchJobs(Owner, out bool didChange);
				if (ChangesSinceLastCheck || didChange)
				{
					Owner.SendNPCData();
				}
				ChangesSinceLastCheck = false;
			}
		}

		public bool TryFillJob(IJob job)
		{
			if (job == null || !job.IsValid || job.NPC != null)
			{
				return false;
			}
			// Reads the cached laborer count of the job's own colony.
			if (JobsData.GetLaborerCount(job.Owner) <= 0)
			{
				return false;
			}
			NPCBase laborer = Owner.FindLaborer();
			job.SetNPC(laborer);
			laborer.TakeJob(job);
			return true;
		}

		public void SetDitry(NPCType nPCType)
		{
			JobsData.SetJobTypeDirty(nPCType);
		}

		public void SetDirtyLaborerCount()
		{
			JobsData.CachedLaborerCount = null;
		}

		public bool TryAutoRecruit(IJob job)
		{
			// Position order: the banner closest to the colony group's first owner, then any
			// random banner. With no banner at all, no one is recruited.
			Vector3Int position = Vector3Int.invalidPos;
			ColonyGroup colonyGroup = Owner.ColonyGroup;
			if (colonyGroup.Owners.Count > 0)
			{
				position = Owner.GetClosestBanner(colonyGroup.Owners[0].VoxelPosition)?.Position ?? Vector3Int.invalidPos;
			}
			if (position == Vector3Int.invalidPos)
			{
				position = Owner.GetRandomBanner()?.Position ?? Vector3Int.invalidPos;
			}
			if (position == Vector3Int.invalidPos)
			{
				return false;
			}
			// Recruits only when no laborer is free.
			if (JobsData.GetLaborerCount(Owner) != 0)
			{
				return false;
			}
			Vector3Int jobPosition;
			if (job is IAreaJob)
			{
				IAreaJob areaJob = (IAreaJob)job;
				// Centre of the area; e.g. minimum (0,0,0) and maximum (10,4,6) give (5,2,3).
				jobPosition = areaJob.Minimum + (areaJob.Maximum - areaJob.Minimum) / 2;
			}
			else if (job is BlockJobInstance)
			{
				BlockJobInstance blockJobInstance = (BlockJobInstance)job;
				jobPosition = blockJobInstance.Position;
			}
			else
			{
				jobPosition = job.GetJobLocation().Location;
			}
			if (!Owner.TryAddLaborer(jobPosition, out NPCBase npc))
			{
				return false;
			}
			npc.TakeJob(job);
			return true;
		}

		/// <summary>
		/// Like the other config setters below, this changes the data and then forces a check on
		/// the next Update.
		/// </summary>
		public void SetAllEnabled()
		{
			JobsData.SetAllEnabled();
			NextCheck = default(ServerTimeStamp);
			ChangesSinceLastCheck = true;
		}

		public void SetAllDisabled()
		{
			JobsData.SetAllDisabled();
			NextCheck = default(ServerTimeStamp);
			ChangesSinceLastCheck = true;
		}

		public void ExecuteAutobalance()
		{
			JobsData.ExecuteAutoBalance(Owner);
			NextCheck = default(ServerTimeStamp);
			ChangesSinceLastCheck = true;
		}

		public void SetConfig(NPCType type, int val)
		{
			JobsData.SetConfig(type, val);
			NextCheck = default(ServerTimeStamp);
			ChangesSinceLastCheck = true;
		}

		public void Save(JObject root)
		{
			// The flag is written only when true, and Load keeps the current value when the key is
			// absent.
			if (AutoRecruit)
			{
				root.Add("jobfinder.autorecruit", true);
			}
			JobsData.Save(root);
		}

		public void Load(JObject root)
		{
			if (root.TryGetValue("jobfinder.autorecruit", out JValue value))
			{
				AutoRecruit = (bool)value;
			}
			JobsData.Load(root);
		}

		/// <summary>
		/// Fraction of a type's jobs switched on; ExecuteAutoBalance fills the lowest fraction
		/// first.
		/// </summary>
		private static float GetFillResult(int jobsNow, int jobsTotal)
		{
			return (float)jobsNow / (float)jobsTotal;
		}
	}
}
