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
				npc.Colony.JobFinder.SetDitry(npc.NPCType);
			}

			[ModCallback("welremex.server.jobfinderdirty")]
			public void OnNPCRecruited(NPCBase npc)
			{
				npc.Colony.JobFinder.SetDirtyLaborerCount();
			}
		}

		public struct JobData
		{
			public Welremex.Collections.SortedList<NPCType, NPCTypeJobData> PerJobData;

			public int? CachedLaborerCount;

			public void Save(JObject root)
			{
				if (PerJobData == null)
				{
					return;
				}
				JArray jArray = new JArray();
				for (int i = 0; i < PerJobData.Count; i++)
				{
					int? activatedJobsConfig = PerJobData.GetValueAtIndexRef(i).ActivatedJobsConfig;
					if (activatedJobsConfig.HasValue)
					{
						ushort type = PerJobData.GetKeyAtIndexRef(i).Type;
						jArray.Add((JToken)type);
						jArray.Add((JToken)activatedJobsConfig.Value);
					}
				}
				if (jArray.Count > 0)
				{
					root["jobconfig"] = jArray;
				}
			}

			public void Load(JObject root)
			{
				if (root.TryGetValue("jobconfig", out JArray value) && value.Count != 0)
				{
					PerJobData = new Welremex.Collections.SortedList<NPCType, NPCTypeJobData>(value.Count / 2);
					for (int i = 0; i < value.Count; i += 2)
					{
						ushort type = (ushort)value[i];
						int value2 = (int)value[i + 1];
						PerJobData.AddIfUnique(new NPCType(type), new NPCTypeJobData(value2));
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
				NPCType nPCType = job.NPCType;
				int num;
				if (PerJobData.Contains(nPCType, out num))
				{
					PerJobData.GetValueAtIndexRef(num).AddJobNew(job);
				}
				else
				{
					NPCTypeJobData item = default(NPCTypeJobData);
					item.AddJobNew(job);
					PerJobData.Add(nPCType, item, num);
				}
			}

			public void AddJobLoaded(IJob job)
			{
				if (PerJobData == null)
				{
					PerJobData = new Welremex.Collections.SortedList<NPCType, NPCTypeJobData>(4);
				}
				NPCType nPCType = job.NPCType;
				int num;
				if (PerJobData.Contains(nPCType, out num))
				{
					PerJobData.GetValueAtIndexRef(num).AddJobLoaded(job);
				}
				else
				{
					NPCTypeJobData item = default(NPCTypeJobData);
					item.AddJobLoaded(job);
					PerJobData.Add(nPCType, item, num);
				}
			}

			public void RemoveJob(IJob job)
			{
				if (job.NPC != null)
				{
					job.NPC.ResetCooldown();
				}
				if (PerJobData != null && PerJobData.Contains(job.NPCType, out int atIndex))
				{
					ref NPCTypeJobData valueAtIndexRef = ref PerJobData.GetValueAtIndexRef(atIndex);
					valueAtIndexRef.RemoveJob(job);
					if (valueAtIndexRef.JobCount == 0)
					{
						PerJobData.RemoveAt(atIndex, 1);
					}
				}
			}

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
				int num = 0;
				for (int i = 0; i < PerJobData.Count; i++)
				{
					ref NPCTypeJobData valueAtIndexRef = ref PerJobData.GetValueAtIndexRef(i);
					num += valueAtIndexRef.GetActivatedCount() - valueAtIndexRef.GetFilledJobCount();
				}
				return num;
			}

			public void TryMatchJobs(Colony owner, out bool didChange)
			{
				didChange = false;
				if (PerJobData == null || owner.FollowerCount == 0)
				{
					return;
				}
				int num = GetLaborerCount(owner);
				for (int i = 0; i < PerJobData.Count; i++)
				{
					ref NPCTypeJobData valueAtIndexRef = ref PerJobData.GetValueAtIndexRef(i);
					if (!valueAtIndexRef.ActivatedJobsConfig.HasValue)
					{
						valueAtIndexRef.ActivatedJobsConfig = valueAtIndexRef.JobCount;
					}
					if (valueAtIndexRef.ActivatedJobsConfig.Value > valueAtIndexRef.JobCount)
					{
						valueAtIndexRef.ActivatedJobsConfig = valueAtIndexRef.JobCount;
					}
					int filledJobCount = valueAtIndexRef.GetFilledJobCount();
					int value = valueAtIndexRef.ActivatedJobsConfig.Value;
					if (filledJobCount <= value)
					{
						continue;
					}
					int num2 = filledJobCount - value;
					valueAtIndexRef.SetDirty();
					ref StructList<IJob> jobs = ref valueAtIndexRef.Jobs;
					for (int j = 0; j < jobs.Count; j++)
					{
						ref IJob at = ref jobs.GetAt(j);
						if (at.IsValid && at.NPC != null)
						{
							didChange = true;
							at.NPC.ClearJob();
							num2--;
							num++;
							if (num2 == 0)
							{
								break;
							}
						}
					}
				}
				while (num > 0)
				{
					int num3 = -1;
					float num4 = float.MaxValue;
					for (int k = 0; k < PerJobData.Count; k++)
					{
						ref NPCTypeJobData valueAtIndexRef2 = ref PerJobData.GetValueAtIndexRef(k);
						int filledJobCount2 = valueAtIndexRef2.GetFilledJobCount();
						int value2 = valueAtIndexRef2.ActivatedJobsConfig.Value;
						if (filledJobCount2 < value2)
						{
							float num5 = (float)(filledJobCount2 - 1) / (float)value2;
							if (num5 < num4)
							{
								num4 = num5;
								num3 = k;
							}
						}
					}
					if (num3 < 0)
					{
						return;
					}
					NPCBase nPCBase = owner.FindLaborer();
					ref NPCTypeJobData valueAtIndexRef3 = ref PerJobData.GetValueAtIndexRef(num3);
					ref StructList<IJob> jobs2 = ref valueAtIndexRef3.Jobs;
					bool foundJob = false;
					for (int l = 0; l < jobs2.Count; l++)
					{
						ref IJob at2 = ref jobs2.GetAt(l);
						if (at2.IsValid && at2.NPC == null)
						{
							didChange = true;
							nPCBase.TakeJob(at2);
							num--;
							valueAtIndexRef3.SetDirty();
							foundJob = true;
							break;
						}
					}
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
				int num = 0;
				for (int i = 0; i < PerJobData.Count; i++)
				{
					ref NPCTypeJobData valueAtIndexRef = ref PerJobData.GetValueAtIndexRef(i);
					num += valueAtIndexRef.JobCount;
				}
				if (followerCount >= num)
				{
					SetAllEnabled();
					return;
				}
				SetAllDisabled();
				float[] array = new float[PerJobData.Count];
				for (int j = 0; j < PerJobData.Count; j++)
				{
					ref NPCTypeJobData valueAtIndexRef2 = ref PerJobData.GetValueAtIndexRef(j);
					array[j] = GetFillResult(0, valueAtIndexRef2.JobCount);
				}
				for (int num2 = 0; num2 < followerCount; num2++)
				{
					int num3 = 0;
					float num4 = array[0];
					for (int k = 1; k < array.Length; k++)
					{
						if (array[k] < num4)
						{
							num4 = array[k];
							num3 = k;
						}
					}
					ref NPCTypeJobData valueAtIndexRef3 = ref PerJobData.GetValueAtIndexRef(num3);
					int num5 = valueAtIndexRef3.ActivatedJobsConfig.Value;
					if (num5 >= valueAtIndexRef3.JobCount)
					{
						break;
					}
					valueAtIndexRef3.ActivatedJobsConfig = ++num5;
					array[num3] = GetFillResult(num5, valueAtIndexRef3.JobCount);
				}
			}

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
					ref NPCTypeJobData valueAtIndexRef = ref PerJobData.GetValueAtIndexRef(i);
					valueAtIndexRef.ActivatedJobsConfig = valueAtIndexRef.JobCount;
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
					ref NPCTypeJobData valueAtIndexRef = ref PerJobData.GetValueAtIndexRef(i);
					valueAtIndexRef.ActivatedJobsConfig = 0;
				}
			}

			public struct NPCTypeJobData
			{
				public StructList<IJob> Jobs;

				public int? ActivatedJobsConfig;

				private int? CachedOpenJobCount;

				private int? CachedFilledJobCount;

				public NPCTypeJobData(int activatedJobsConfig)
				{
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

				private void RecalculateCache()
				{
					int num = 0;
					int num2 = 0;
					for (int i = 0; i < Jobs.Count; i++)
					{
						ref IJob at = ref Jobs.GetAt(i);
						if (at.IsValid)
						{
							if (at.NPC == null)
							{
								num++;
							}
							else
							{
								num2++;
							}
						}
					}
					CachedOpenJobCount = num;
					CachedFilledJobCount = num2;
				}

				public void AddJobNew(IJob job)
				{
					if (!Jobs.IsAllocated)
					{
						Jobs = new StructList<IJob>(4);
					}
					Jobs.Add(job);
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
							if (ActivatedJobsConfig.HasValue && ActivatedJobsConfig == Jobs.Count)
							{
								ActivatedJobsConfig--;
							}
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
			if ((ChangesSinceLastCheck || NextCheck.IsPassed) && World.FramesSinceInitialization >= 2)
			{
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
			if (JobsData.GetLaborerCount(job.Owner) <= 0)
			{
				return false;
			}
			NPCBase nPCBase = Owner.FindLaborer();
			job.SetNPC(nPCBase);
			nPCBase.TakeJob(job);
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
			if (JobsData.GetLaborerCount(Owner) != 0)
			{
				return false;
			}
			Vector3Int position2;
			if (job is IAreaJob)
			{
				IAreaJob areaJob = (IAreaJob)job;
				position2 = areaJob.Minimum + (areaJob.Maximum - areaJob.Minimum) / 2;
			}
			else if (job is BlockJobInstance)
			{
				BlockJobInstance blockJobInstance = (BlockJobInstance)job;
				position2 = blockJobInstance.Position;
			}
			else
			{
				position2 = job.GetJobLocation().Location;
			}
			if (!Owner.TryAddLaborer(position2, out NPCBase npc))
			{
				return false;
			}
			npc.TakeJob(job);
			return true;
		}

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

		private static float GetFillResult(int jobsNow, int jobsTotal)
		{
			return (float)jobsNow / (float)jobsTotal;
		}
	}
}
