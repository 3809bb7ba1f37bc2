/*
 * Keeps the server's registry of area jobs: the box-shaped work zones a colony owns. It registers
 * job definitions from mod code and JSON patches, creates or loads jobs, and saves and deletes
 * them in the world database. It answers overlap queries and sends area highlights to clients.
 * Each job is kept in three indexes at once: by numeric index, by owning colony, and by every
 * region its box touches. RegisterAreaJob fills all three and RemoveJob clears all three.
 * Definitions must be registered before jobs of their type can be created or loaded, because both
 * lookups go through the definition tables.
 */
using BlockTypes;
using NetworkUI.AreaJobs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Shared;
using Shared.Networking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static ModLoader;
using static Players;
using static BlockTypes.BuiltinBlocks.Indices;
using Welremex.Collections;

namespace Jobs
{
  [ModLoader.ModManager]
  public static class AreaJobTracker
  {
    /// <summary>
    /// Snapshot of one job that SendData writes to the client. Its fields are copied when it is
    /// built, so later changes to the job are not reflected in it.
    /// </summary>
    public struct AreaHighlight
    {
      public AreaJobIndex AreaJobIndex;
      public Vector3Int Minimum;
      public Vector3Int Maximum;
      public EAreaMeshType MeshType;
      public EServerAreaType AreaType;
      public bool TriggerLimitsUI;
      public NPCType? AssociatedNPCType;
      public EAreaOverlapType OverlapTypeSource;
      public EAreaOverlapType OverlapTypeAllowed;

      public AreaHighlight(IAreaJob job)
      {
        AreaJobIndex = job.AreaJobIndex;
        Minimum = job.Minimum;
        Maximum = job.Maximum;
        MeshType = job.Definition.AreaTypeMesh;
        AreaType = job.Definition.AreaType;
        // Set when the job implements either the crafting-config or the tools-user interface.
        TriggerLimitsUI = (job is IJobCraftingConfigIndexProvider) || (job is IJobInstanceToolsUser);
        // When the definition's NPC type is not valid this holds default(NPCType), not null, so
        // HasValue is still true.
        AssociatedNPCType = job.Definition.UsedNPCType.IsValid ? job.Definition.UsedNPCType : default(NPCType);
        // Jobs that do not implement IAreaJob2 get the same Job/Construction defaults that
        // OverlapDisallowed and RegisterAreaJob use, so the client sees the rules the server
        // applies.
        if (job is IAreaJob2 overlapJob)
        {
          OverlapTypeSource = overlapJob.OverlapTypeSource;
          OverlapTypeAllowed = overlapJob.OverlapTypeAllowed;
        }
        else
        {
          OverlapTypeSource = EAreaOverlapType.Job;
          OverlapTypeAllowed = EAreaOverlapType.Construction;
        }
      }
    }

    /// <summary>
    /// Definitions keyed by their string identifier; CreateNewAreaJob looks them up here.
    /// </summary>
    public static readonly Dictionary<string, IAreaJobDefinition> jobDefinitionsByIdentifier = new Dictionary<string, IAreaJobDefinition>();
    /// <summary>
    /// The same definitions keyed by their numeric IdentifierIndex; LoadAreaJob uses this because
    /// saved jobs store the number.
    /// </summary>
    public static readonly Dictionary<int, IAreaJobDefinition> jobDefinitionsByIndex = new Dictionary<int, IAreaJobDefinition>();
    /// <summary>
    /// Maps identifier to numeric definition index. It is filled from the world database, so a type
    /// keeps the same number across restarts.
    /// </summary>
    public static readonly Dictionary<string, int> jobDefinitionsMapping = new Dictionary<string, int>();
    /// <summary>
    /// Next candidate definition index. It starts at 1 and is raised past the largest stored
    /// mapping on first registration.
    /// </summary>
    private static int nextJobDefinitionIndex = 1;
    /// <summary>
    /// Each colony's jobs. An entry is removed when its list becomes empty.
    /// </summary>
    public static readonly Dictionary<Colony, List<IAreaJob>> jobsByColony = new Dictionary<Colony, List<IAreaJob>>();
    public static readonly Dictionary<int, IAreaJob> jobsByIndex = new Dictionary<int, IAreaJob>();
    /// <summary>
    /// Keyed by region coordinate (from ToRegion), not by block position. A job is listed under
    /// every region its box spans.
    /// </summary>
    private static readonly Dictionary<Vector3Int, List<IAreaJob>> jobsByPosition = new Dictionary<Vector3Int, List<IAreaJob>>();
    private static int nextJobIndex = 1;

    /// <summary>
    /// Writes only jobs that are both dirty and valid. The dirty flag is cleared before saving.
    /// Does nothing when no save manager exists.
    /// </summary>
    public static void Save()
    {
      if (ServerManager.SaveManager == null)
      {
        return;
      }

      var worldDataBase = ServerManager.SaveManager.WorldDataBase;
      foreach (var job in jobsByIndex.Values)
      {
        if (job.IsDirty && job.IsValid)
        {
          job.IsDirty = false;
          worldDataBase.SaveAreaJob(job);
        }
      }
    }

    /// <summary>
    /// Registers every job stored in the database. Rejected ones (invalid, or overlapping a job
    /// registered earlier in the same pass) are gathered and deleted from the database only after
    /// the whole load loop ends.
    /// </summary>
    public static void LoadAreaJobs()
    {
      List<AreaJobIndex> indicesToRemove = null;
      foreach (var job in ServerManager.SaveManager.WorldDataBase.LoadAreaJobs())
      {
        if (!TryRegisterLoadedJob(job))
        {
          if (indicesToRemove == null)
          {
            indicesToRemove = new List<AreaJobIndex>();
          }

          indicesToRemove.Add(job.AreaJobIndex);
        }
      }

      if (indicesToRemove != null && indicesToRemove.Count > 0)
      {
        Log.WriteWarning(string.Format("Deleting {0} invalid/overlapping area jobs from the database...", indicesToRemove.Count));
        foreach (var indexToRemove in indicesToRemove)
        {
          ServerManager.SaveManager.WorldDataBase.DeleteAreaJob(indexToRemove);
        }
      }
    }

    /// <summary>
    /// Tells the client to start the command-tool area selection. The client must read the fields
    /// in exactly this order, after the message version 1.
    /// </summary>
    public static void StartCommandToolSelection(Player player, GenericCommandToolSettings data)
    {
      using (var pooledBytes = ByteBuilder.Get())
      {
        const int messageVersion = 1;
        pooledBytes.Write(ClientMessageType.StartGenericAreaCommandToolUsage);
        pooledBytes.WriteVariable(messageVersion);
        pooledBytes.Write(data.TranslationKey);
        pooledBytes.Write(data.Key);
        pooledBytes.WriteVariable(data.Minimum2DBlockCount);
        pooledBytes.WriteVariable(data.Maximum2DBlockCount);
        pooledBytes.WriteVariable(data.Minimum3DBlockCount);
        pooledBytes.WriteVariable(data.Maximum3DBlockCount);
        pooledBytes.WriteVariable(data.MinimumHeight);
        pooledBytes.WriteVariable(data.MaximumHeight);
        pooledBytes.Write(data.OneAreaOnly);
        pooledBytes.Write(data.NPCTypeKey);
        // A boolean flag comes before the optional JSON payload so the reader knows whether a
        // token follows.
        if (data.JSONData != null)
        {
          pooledBytes.Write(true);
          JSONHelper.SerializeTokenToMemory(pooledBytes, data.JSONData);
        }
        else
        {
          pooledBytes.Write(false);
        }

        NetworkWrapper.Send(pooledBytes, player);
      }
    }

    /// <summary>
    /// The colony's jobs are copied into a separate list first, because RemoveJob removes entries
    /// from the colony's own list. The copy is walked from the end. A final SendData refreshes
    /// highlights even when the colony had no jobs.
    /// </summary>
    public static void ClearAreas(Colony colony)
    {
      if (jobsByColony.TryGetValue(colony, out var colonyJobs))
      {
        jobListCache.Clear();
        jobListCache.Add(colonyJobs);
        for (int i = jobListCache.Count - 1; i >= 0; i--)
        {
          RemoveJob(jobListCache[i]);
        }
      }

      SendData(colony);
    }

    /// <summary>
    /// On the first call, the stored identifier-to-index mapping is pulled from the database.
    /// Example: stored indexes 1 and 3 set the next index to 4. Known identifiers reuse their
    /// stored number. New ones get the next free number, which is also inserted into the database.
    /// A definition whose NPC type is not registered is only warned about and is still registered.
    /// </summary>
    public static void RegisterAreaJobDefinition(IAreaJobDefinition definition)
    {
      if (jobDefinitionsMapping.Count == 0)
      {
        ServerManager.SaveManager.WorldDataBase.ExtractAreaTypeMapping(jobDefinitionsMapping);
        if (jobDefinitionsMapping.Count > 0)
        {
          nextJobDefinitionIndex = jobDefinitionsMapping.Values.Max() + 1;
        }
      }

      if (!NPCType.NPCTypes.ContainsKey(definition.UsedNPCType))
      {
        Log.WriteWarning("AreaJobDefinition " + definition.Identifier + " registered with invalid npctype");
      }

      if (jobDefinitionsMapping.TryGetValue(definition.Identifier, out var mappedIndex))
      {
        definition.IdentifierIndex = new AreaJobDefinitionIndex(mappedIndex);
      }
      else
      {
        definition.IdentifierIndex = AllocateNextAreaJobDefinitionIndex();
        jobDefinitionsMapping[definition.Identifier] = definition.IdentifierIndex.Value;
        ServerManager.SaveManager.WorldDataBase.InsertAreaTypeMapping(definition.Identifier, definition.IdentifierIndex);
      }

      jobDefinitionsByIdentifier[definition.Identifier] = definition;
      jobDefinitionsByIndex[definition.IdentifierIndex.Value] = definition;
    }

    /// <summary>
    /// Same as the overload below, with no extra arguments.
    /// </summary>
    public static IAreaJob CreateNewAreaJob(string identifier, Colony colony, Vector3Int min, Vector3Int max)
    {
      return CreateNewAreaJob(identifier, null, colony, min, max);
    }

    /// <summary>
    /// Returns null for a null colony, an unknown identifier, or a rejected registration.
    /// Sub-arguments are applied before registration. A rejected job gets OnRemove so it can undo
    /// what its creation set up. An accepted job is marked dirty so the next Save writes it.
    /// </summary>
    public static IAreaJob CreateNewAreaJob(string identifier, JObject args, Colony colony, Vector3Int min, Vector3Int max)
    {
      if (colony == null)
      {
        return null;
      }

      if (jobDefinitionsByIdentifier.TryGetValue(identifier, out var definition))
      {
        var areaJob = definition.CreateAreaJob(colony, min, max);
        if (areaJob is IAreaJobSubArguments subargs)
          subargs.SetArgument(args);

        if (RegisterAreaJob(areaJob, ERegisterType.Created))
        {
          areaJob.IsDirty = true;
          return areaJob;
        }

        areaJob.OnRemove();
      }
      else
      {
        Log.WriteError("Unregistered area job definition: {0}", identifier);
      }

      return null;
    }

    /// <summary>
    /// Skips indexes already in use. Example: next is 5 and jobs 5 and 6 exist; this returns 7 and
    /// leaves the counter at 8.
    /// </summary>
    public static AreaJobIndex AllocateNextAreaJobIndex()
    {
      while (jobsByIndex.ContainsKey(nextJobIndex))
      {
        nextJobIndex++;
      }

      return new AreaJobIndex(nextJobIndex++);
    }

    /// <summary>
    /// Same scheme as job indexes, checked against the registered definitions.
    /// </summary>
    public static AreaJobDefinitionIndex AllocateNextAreaJobDefinitionIndex()
    {
      while (jobDefinitionsByIndex.ContainsKey(nextJobDefinitionIndex))
      {
        nextJobDefinitionIndex++;
      }

      return new AreaJobDefinitionIndex(nextJobDefinitionIndex++);
    }

    /// <summary>
    /// Wraps RegisterAreaJob for database loads. It rejects null and invalid jobs and passes Loaded
    /// so the job finder treats the job as restored rather than newly added.
    /// </summary>
    public static bool TryRegisterLoadedJob(IAreaJob job)
    {
      if (job == null || !job.IsValid)
      {
        return false;
      }

      if (RegisterAreaJob(job, ERegisterType.Loaded))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Builds a job from stored fields through its definition, found by numeric type. The stored
    /// job index is applied afterwards so the job keeps its identity. A null colony from the
    /// tracker is passed through unchecked.
    /// </summary>
    public static IAreaJob LoadAreaJob(
      AreaJobIndex job_index,
      AreaJobDefinitionIndex job_type,
      Vector3Int min,
      Vector3Int max,
      ColonyID colony_id,
      NPCID? npc_id,
      JObject miscToken)
    {
      if (jobDefinitionsByIndex.TryGetValue(job_type.Value, out var definition))
      {
        var colony = ServerManager.ColonyTracker.Get(colony_id);
        var job = definition.LoadAreaJob(colony, min, max, npc_id, miscToken);
        if (job != null)
        {
          job.AreaJobIndex = job_index;
        }

        return job;
      }

      // Warns only once per run however many unknown types are met. Such jobs return null, which
      // TryRegisterLoadedJob rejects.
      if (!WarnedAreaJobLoadFail)
      {
        WarnedAreaJobLoadFail = true;
        Log.WriteWarning("Ran into an areajob with an unregistered type; legacy things or missing mods?");
      }

      return null;
    }

    /// <summary>
    /// Guards the one-time warning in LoadAreaJob.
    /// </summary>
    private static bool WarnedAreaJobLoadFail = false;

    /// <summary>
    /// Filter for ExistingAreaAt. A found job blocks the new one unless each side's allowed set
    /// accepts the other's source type. The test runs both ways, so the new job may refuse the old
    /// one, or the old one may refuse the new one.
    /// </summary>
    private static bool OverlapDisallowed(IAreaJob job, ref (EAreaOverlapType source, EAreaOverlapType allowed) pair)
    {
      EAreaOverlapType source, allowed;
      if (job is IAreaJob2 overlapJob)
      {
        source = overlapJob.OverlapTypeSource;
        allowed = overlapJob.OverlapTypeAllowed;
      }
      else
      {
        source = EAreaOverlapType.Job;
        allowed = EAreaOverlapType.Construction;
      }
      return !(AreaOverlap.IsAllowed(pair.allowed, source) && AreaOverlap.IsAllowed(allowed, pair.source));
    }

    /// <summary>
    /// Rejects invalid jobs and jobs whose box overlaps a job that disallows it. Otherwise it
    /// assigns an index if needed, adds the job to the index, colony and region tables, and informs
    /// the owner's job finder. Returns whether the job was accepted.
    /// </summary>
    public static bool RegisterAreaJob(IAreaJob job, ERegisterType registerType)
    {
      if (job == null || !job.IsValid)
      {
        return false;
      }

      var min = job.Minimum;
      var max = job.Maximum;

      (EAreaOverlapType source, EAreaOverlapType allowed) pair;
      if (job is IAreaJob2 overlapJob)
      {
        pair = (overlapJob.OverlapTypeSource, overlapJob.OverlapTypeAllowed);
      }
      else
      {
        pair = (EAreaOverlapType.Job, EAreaOverlapType.Construction);
      }
      if (ExistingAreaAt(min, max, OverlapDisallowed, ref pair, out var foundJob))
      {
        // log an error if the server starts with overlapping jobs
        if (Players.ConnectedPlayers.Count == 0)
        {
          Log.WriteError(string.Format("Area at {0} to {1}, ID {2} overlaps with job at {3} to {4}, ID {5}. Rejecting area.",
            min, max, job.AreaJobIndex.Value, foundJob.Minimum, foundJob.Maximum, foundJob.AreaJobIndex.Value));
          return false;
        }
        // otherwise send a chat message
        Chatting.Chat.Send(job.Owner.ColonyGroup.Owners, string.Format("Area not made; overlaps with area owned by colony {0} from {1} to {2}",
          foundJob.Owner.Name, foundJob.Minimum, foundJob.Maximum), Chatting.EChatSendOptions.NoNPC);
        return false;
      }

      // Jobs loaded from the database already carry their index. Only new jobs get one here.
      if (job.AreaJobIndex.IsDefault)
      {
        job.AreaJobIndex = AllocateNextAreaJobIndex();
      }

      jobsByIndex[job.AreaJobIndex.Value] = job;
      if (!jobsByColony.TryGetValue(job.Owner, out var colonyJobs))
      {
        colonyJobs = new List<IAreaJob>();
        jobsByColony[job.Owner] = colonyJobs;
      }

      colonyJobs.Add(job);
      // Each region the box touches gets the job added. Example: a box spanning two regions on x
      // and one on y and z is added to two lists.
      var minRegion = job.Minimum.ToRegion();
      var maxRegion = job.Maximum.ToRegion();
      for (int i = minRegion.x; i <= maxRegion.x; i++)
      {
        for (int j = minRegion.y; j <= maxRegion.y; j++)
        {
          for (int k = minRegion.z; k <= maxRegion.z; k++)
          {
            var key = new Vector3Int(i, j, k);
            if (!jobsByPosition.TryGetValue(key, out var regionJobs))
            {
              regionJobs = new List<IAreaJob>();
              jobsByPosition[key] = regionJobs;
            }

            regionJobs.Add(job);
          }
        }
      }
      
      // Only jobs that are also NPC jobs with an owner are given to the job finder. The register
      // type picks between restored and newly added.
      if (job is IJob npcJob && npcJob.Owner != null)
        switch (registerType)
        {
          case ERegisterType.Loaded:
            npcJob.Owner.JobFinder.RegisterJobLoaded(npcJob);
            break;
          case ERegisterType.Created:
            npcJob.Owner.JobFinder.RegisterJobAdded(npcJob);
            break;
        }

      return true;
    }

    /// <summary>
    /// Convenience overloads. A single position is checked as a one-block box.
    /// </summary>
    public static bool ExistingAreaAt(Vector3Int min, Vector3Int max)
    {
      IAreaJob foundJob;
      return ExistingAreaAt(min, max, out foundJob);
    }

    public static bool ExistingAreaAt(Vector3Int pos)
    {
      IAreaJob foundJob;
      return ExistingAreaAt(pos, pos, out foundJob);
    }

    public static bool ExistingAreaAt(Vector3Int pos, out IAreaJob foundJob)
    {
      return ExistingAreaAt(pos, pos, out foundJob);
    }

    /// <summary>
    /// Filter that can read and change a caller-owned context by reference without allocating a
    /// closure.
    /// </summary>
    public delegate bool AreaCondition<T>(IAreaJob area, ref T context);

    /// <summary>
    /// Looks only at the region lists the query box touches, then tests exact bounds against each
    /// job there. Returns the first job that intersects and passes the filter, scanning regions in
    /// x, then y, then z order. A job spanning several regions may be tested more than once; this
    /// does not change the result.
    /// </summary>
    public static bool ExistingAreaAt<T>(Vector3Int min, Vector3Int max, AreaCondition<T> filter, ref T context, out IAreaJob foundJob)
    {
      var searchBounds = new BoundsInt(min, max);
      var minRegion = min.ToRegion();
      var maxRegion = max.ToRegion();
      for (int i = minRegion.x; i <= maxRegion.x; i++)
      {
        for (int j = minRegion.y; j <= maxRegion.y; j++)
        {
          for (int k = minRegion.z; k <= maxRegion.z; k++)
          {
            var key = new Vector3Int(i, j, k);
            if (!jobsByPosition.TryGetValue(key, out var regionJobs))
            {
              continue;
            }

            for (int l = 0; l < regionJobs.Count; l++)
            {
              var area = regionJobs[l];
              var areaBounds = new BoundsInt(area.Minimum, area.Maximum);
              if (!BoundsInt.Intersects(searchBounds, areaBounds) || !filter(area, ref context))
              {
                continue;
              }

              foundJob = area;
              return true;
            }
          }
        }
      }

      foundJob = null;
      return false;
    }

    /// <summary>
    /// Same search as the generic overload, but with a plain delegate filter.
    /// </summary>
    public static bool ExistingAreaAt(Vector3Int min, Vector3Int max, System.Func<IAreaJob, bool> filter, out IAreaJob foundJob)
    {
      var searchBounds = new BoundsInt(min, max);
      var minRegion = min.ToRegion();
      var maxRegion = max.ToRegion();
      for (int i = minRegion.x; i <= maxRegion.x; i++)
      {
        for (int j = minRegion.y; j <= maxRegion.y; j++)
        {
          for (int k = minRegion.z; k <= maxRegion.z; k++)
          {
            var key = new Vector3Int(i, j, k);
            if (!jobsByPosition.TryGetValue(key, out var regionJobs))
            {
              continue;
            }

            for (int l = 0; l < regionJobs.Count; l++)
            {
              var area = regionJobs[l];
              var areaBounds = new BoundsInt(area.Minimum, area.Maximum);
              if (!BoundsInt.Intersects(searchBounds, areaBounds) || !filter(area))
              {
                continue;
              }

              foundJob = area;
              return true;
            }
          }
        }
      }

      foundJob = null;
      return false;
    }

    /// <summary>
    /// Same search with no filter: any intersecting job counts.
    /// </summary>
    public static bool ExistingAreaAt(Vector3Int min, Vector3Int max, out IAreaJob foundJob)
    {
      var searchBounds = new BoundsInt(min, max);
      var minRegion = min.ToRegion();
      var maxRegion = max.ToRegion();
      for (int i = minRegion.x; i <= maxRegion.x; i++)
      {
        for (int j = minRegion.y; j <= maxRegion.y; j++)
        {
          for (int k = minRegion.z; k <= maxRegion.z; k++)
          {
            var key = new Vector3Int(i, j, k);
            if (!jobsByPosition.TryGetValue(key, out var regionJobs))
            {
              continue;
            }

            for (int l = 0; l < regionJobs.Count; l++)
            {
              var areaBounds = new BoundsInt(regionJobs[l].Minimum, regionJobs[l].Maximum);
              if (!BoundsInt.Intersects(searchBounds, areaBounds))
              {
                continue;
              }

              foundJob = regionJobs[l];
              return true;
            }
          }
        }
      }

      foundJob = null;
      return false;
    }

    /// <summary>
    /// Collects every distinct intersecting job into the caller's list, which is cleared first.
    /// Contains skips jobs already found through another region. Returns whether any were found.
    /// </summary>
    public static bool ExistingAreaAt(Vector3Int min, Vector3Int max, List<IAreaJob> foundJobs)
    {
      var searchBounds = new BoundsInt(min, max);
      foundJobs.Clear();
      var minRegion = min.ToRegion();
      var maxRegion = max.ToRegion();
      for (int i = minRegion.x; i <= maxRegion.x; i++)
      {
        for (int j = minRegion.y; j <= maxRegion.y; j++)
        {
          for (int k = minRegion.z; k <= maxRegion.z; k++)
          {
            var key = new Vector3Int(i, j, k);
            if (!jobsByPosition.TryGetValue(key, out var regionJobs))
            {
              continue;
            }

            for (int l = 0; l < regionJobs.Count; l++)
            {
              var areaBounds = new BoundsInt(regionJobs[l].Minimum, regionJobs[l].Maximum);
              if (BoundsInt.Intersects(searchBounds, areaBounds) && !foundJobs.Contains(regionJobs[l]))
              {
                foundJobs.Add(regionJobs[l]);
              }
            }
          }
        }
      }

      return foundJobs.Count > 0;
    }

    /// <summary>
    /// Mirror of the region loop in RegisterAreaJob. It uses the job's current bounds, so those
    /// must not change while the job is registered, or the wrong regions are cleared. Empty region
    /// lists are dropped so the dictionary does not grow.
    /// </summary>
    private static void RemovePositionalTrackingArea(IAreaJob job)
    {
      var minRegion = job.Minimum.ToRegion();
      var maxRegion = job.Maximum.ToRegion();
      for (int i = minRegion.x; i <= maxRegion.x; i++)
      {
        for (int j = minRegion.y; j <= maxRegion.y; j++)
        {
          for (int k = minRegion.z; k <= maxRegion.z; k++)
          {
            var key = new Vector3Int(i, j, k);
            if (jobsByPosition.TryGetValue(key, out var regionJobs))
            {
              if (!regionJobs.Remove(job))
              {
                Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
              }

              if (regionJobs.Count == 0)
              {
                jobsByPosition.Remove(key);
              }
            }
            else
            {
              Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
            }
          }
        }
      }
    }

    public static bool TryGetArea(AreaJobIndex index, out IAreaJob area)
    {
      return jobsByIndex.TryGetValue(index.Value, out area);
    }

    /// <summary>
    /// Removes a job on a player's request only if it exists and the player owns the job's colony.
    /// </summary>
    public static bool TryRemoveJobRequest(Player player, int areaJobIndex)
    {
      if (!jobsByIndex.TryGetValue(areaJobIndex, out var job))
      {
        return false;
      }

      if (!player.OwnsColony(job.Owner.ColonyID))
      {
        return false;
      }

      RemoveJob(job);
      return true;
    }

    /// <summary>
    /// Undoes RegisterAreaJob in all three tables and deletes the job from the database only if it
    /// was found by index. It then calls OnRemove and refreshes highlights for the owner's viewers.
    /// Missing entries are logged and the remaining steps still run.
    /// </summary>
    public static void RemoveJob(IAreaJob job)
    {
      RemovePositionalTrackingArea(job);
      if (jobsByColony.TryGetValue(job.Owner, out var colonyJobs))
      {
        int foundIndex = -1;
        // Searches from the end and removes only the first match found.
        for (int i = colonyJobs.Count - 1; i >= 0; i--)
        {
          if (colonyJobs[i] == job)
          {
            foundIndex = i;
            break;
          }
        }

        if (foundIndex >= 0)
        {
          colonyJobs.RemoveAt(foundIndex);
        }
        else
        {
          Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
        }

        if (colonyJobs.Count == 0)
        {
          jobsByColony.Remove(job.Owner);
        }
      }
      else
      {
        Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
      }

      if (jobsByIndex.Remove(job.AreaJobIndex.Value))
      {
        ServerManager.SaveManager.WorldDataBase.DeleteAreaJob(job.AreaJobIndex);
      }
      else
      {
        Log.WriteError(string.Format("Failed to remove job by index: {0} index, type {1}", job.AreaJobIndex, job.Definition.Identifier));
      }

      job.OnRemove();
      SendData(job.Owner);
    }

    /// <summary>
    /// Runs after item types exist and after NPC types load, so the NPC-type check at registration
    /// works. Each type is created through its parameterless constructor. A failure is logged and
    /// does not stop the other types.
    /// </summary>
    [ModLoader.ModCallback(EModCallbackType.AfterItemTypesDefined, "areajobs.insertattributed")]
    [ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
    [ModDocumentation("Finds & registers areajobdefs marked AreaJobDefinitionAutoLoaderAttribute")]
    static void RegisterAutoDefs()
    {
      foreach (var type in
      LoadedMods.Where(mod => mod.HasAssembly)
      .SelectMany(mod => mod.LoadedAssemblyTypes)
      .Where(type => type != null && type.IsDefined(typeof(Jobs.AreaJobDefinitionAutoLoaderAttribute), false) && typeof(Jobs.IAreaJobDefinition).IsAssignableFrom(type)))
      {
        try
        {
          RegisterAreaJobDefinition((IAreaJobDefinition)Activator.CreateInstance(type));
        }
        catch (Exception exc) { Log.WriteException(exc); }
      }
    }

    /// <summary>
    /// Reused buffers that SendData clears and refills on every call.
    /// </summary>
    private static readonly List<AreaHighlight> areaBuffer = new List<AreaHighlight>();
    private static readonly List<ushort> showWhileHoldingTypes = new List<ushort>();

    /// <summary>
    /// Turns "addOrOverrideAreaJobs" JSON files into area job definitions. Files are parsed into
    /// patches in the background, and the patches are applied once item types are defined.
    /// </summary>
    [ModLoader.ModManager]
    public static class AreaJobPatches
    {
      /// <summary>
      /// Patches must be queued before CreateAreaJobDefinitions runs. After that this is null.
      /// </summary>
      public static ModLoader.AsyncPatchLoader<IAreaJobPatch> Patches = new ModLoader.AsyncPatchLoader<IAreaJobPatch>();

      [ModLoader.ModCallback(EModCallbackType.OnAssemblyLoaded, "registerareajobsimporter")]
      static void RegisterJSONHandler(string modDir) =>
        ModLoader.RegisterJSONFileHandler("addOrOverrideAreaJobs", (path, index, node) => QueuePatch(path, index));
      /// <summary>
      /// Applies every patch to one dictionary keyed by identifier, so a patch writing an
      /// identifier already present replaces the earlier definition. The resulting definitions are
      /// then registered.
      /// </summary>
      [ModLoader.ModCallback(EModCallbackType.AfterItemTypesDefined, "createareajobdefinitions")]
      [ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
      [ModDocumentation("Registers json area jobs")]
      static void CreateAreaJobDefinitions()
      {
        var defs = new Dictionary<string, IAreaJobDefinition>();
        Patches.Consume(patch => patch.Consume(defs));
        Patches = null;

        foreach (var definition in defs.Values)
        {
          RegisterAreaJobDefinition(definition);
        }
      }

      /// <summary>
      /// Parses the file into patches in the background. The root must be a JSON array and each
      /// element an object with a "patchType". Elements that are malformed, of an unknown type, or
      /// throw while being built are logged and dropped.
      /// </summary>
      public static void QueuePatch(string jsonFilePath, int index)
      {
        Patches.AddPatchAsync(() =>
        {
          var token = JSONHelper.DeserializeToToken(jsonFilePath);
          if (!(token is JArray root_node))
          {
            Log.WriteWarning("File " + jsonFilePath + " was not found or not an array as root json type");
            return null;
          }

          var areaPatches = root_node.Children()
            .Select<JToken, IAreaJobPatch>(token =>
             {
               if (!(token is JObject node))
               {
                 Log.WriteWarning("File " + jsonFilePath + " has patch that isn't a JObject");
                 return null;
               }

               try
               {
                 var patch_type = token.ValueEnum<EPatchType>("patchType");
                 switch (patch_type)
                 {
                   case EPatchType.simpleFarm:
                     return new SimpleFarmPatch(index, node);
                   case EPatchType.blockFarm:
                     return new BlockFarmPatch(index, node);
                   case EPatchType.construction:
                     return new AreaJobDefinitionPatch(index, node, n => new Jobs.Implementations.Construction.ConstructionAreaDefinition(n));
                   case EPatchType.forester:
                     return new AreaJobDefinitionPatch(index, node, n => new ForesterAreaJobDefinition(n));
                   case EPatchType.constructionJob:
                     return new AreaJobDefinitionPatch(index, node, n => new Jobs.Implementations.Construction.ConstructionJobDefinition(n));
                 }
                 Log.WriteWarning(string.Format("Unexpected area job patch type {0}", patch_type));
               }
               catch (Exception e)
               {
                 Log.WriteException(e);
               }
               return null;
             })
            .Where(item => item != null).ToArray();

          return areaPatches;
        });
      }

      /// <summary>
      /// Lets code queue ready-made patches alongside the JSON ones.
      /// </summary>
      public static void QueuePatch(IAreaJobPatch patch) { Patches.AddPatch(patch); }
      public static void QueuePatch(IEnumerable<IAreaJobPatch> patches) { Patches.AddPatch(patches); }

      public enum EPatchType
      {
        simpleFarm,
        blockFarm,
        construction,
        forester,
        constructionJob,
      }

      /// <summary>
      /// A patch writes its definition into the shared dictionary under its identifier.
      /// </summary>
      public interface IAreaJobPatch : ModLoader.IPatch
      {
        void Consume(Dictionary<string, IAreaJobDefinition> definitions);
      }

      /// <summary>
      /// Holds a simple farm definition read from JSON. Growth stages are kept as item names and
      /// resolved only in Consume.
      /// </summary>
      public class SimpleFarmPatch : IAreaJobPatch
      {
        public string Identifier, NPCType;
        public bool ShouldTurnArableIntoDirt;
        public int MaxGathersPerRun;
        public ItemTypes.EFertileState FertileRequirement;
        public IEnumerable<string> Stages;

        public int Index { get; }

        public SimpleFarmPatch(int index) { Index = index; }
        public SimpleFarmPatch(int index, JObject node)
        {
          Index = index;
          Identifier = node.Value<string>("identifier");
          NPCType = node.Value<string>("npcType");
          ShouldTurnArableIntoDirt = node.GetAsOrDefault("shouldTurnArableIntoDirt", false);
          // Defaults to 10 gathers per run when the key is absent.
          MaxGathersPerRun = node.GetAsOrDefault("maxGathersPerRun", 10);
          // Select is lazy, so stage names are read from the JSON token when Consume enumerates
          // them.
          Stages = node["stages"].Select(stage => stage.Value<string>());
          FertileRequirement = (ItemTypes.EFertileState)node.GetAsOrDefault("fertileRequirement", 0);
        }

        /// <summary>
        /// Unknown stage names are logged and turned into 0, which the filter then drops. The farm
        /// is built from the stages that remain.
        /// </summary>
        public void Consume(Dictionary<string, IAreaJobDefinition> defs)
        {
          defs[Identifier] = new SimpleFarmJob(
            Identifier,
            NPC.NPCType.GetByKeyNameOrDefault(NPCType),
            Stages.Select(stageName =>
            {
              if (!ItemTypes.IndexLookup.TryGetIndex(stageName, out var stageType))
              {
                Log.WriteError("Can't find area stage type " + stageName);
                return (ushort)0;
              }
              return stageType;
            })
            .Where(stageType => stageType != 0).ToArray(),
            ShouldTurnArableIntoDirt,
            MaxGathersPerRun,
            FertileRequirement);
        }
      }

      /// <summary>
      /// Holds a block farm definition read from JSON. The placed block and its requirement are
      /// resolved to item types only in Consume.
      /// </summary>
      public class BlockFarmPatch : IAreaJobPatch
      {
        public string Identifier, NPCType, BlockPlacedType;
        public InventoryItemUnresolved BlockPlacedRequirement;
        public int MaxGatheredBeforeCrate;
        public bool AllowGoalOffset;

        public int Index { get; }

        public BlockFarmPatch(int index) { Index = index; }
        public BlockFarmPatch(int index, JObject node)
        {
          Index = index;
          Identifier = node.Value<string>("identifier");
          NPCType = node.Value<string>("npcType");
          BlockPlacedType = node.Value<string>("blockPlaced");
          MaxGatheredBeforeCrate = node.Value<int>("maxGatheredBeforeCrate");
          AllowGoalOffset = node.Value<bool>("allowGoalOffset");
          // The placement requirement is optional. Without it the default value is resolved.
          var blockRequirementToken = node["blockPlaceRequirement"];
          BlockPlacedRequirement = blockRequirementToken != null
            ? JSONHelper.ToObject<InventoryItemUnresolved>(blockRequirementToken)
            : default;
        }

        public void Consume(Dictionary<string, IAreaJobDefinition> defs)
        {
          defs[Identifier] = new BlockFarmAreaJobDefinition(
              Identifier, NPCType, MaxGatheredBeforeCrate,
              BlockPlacedRequirement.Resolve(),
              ItemTypes.GetType(BlockPlacedType), AllowGoalOffset
          );
        }
      }

      /// <summary>
      /// Farm definition built from a SimpleFarmPatch.
      /// </summary>
      public class SimpleFarmJob : AbstractFarmAreaJobDefinition
      {
        public bool ShouldTurnArableIntoDirt { get; set; }

        public SimpleFarmJob(string identifier, NPCType npcType, ushort[] stages, bool turnArableIntoDirt, int maxGathersPerRun, ItemTypes.EFertileState requiredFertility)
        {
          Identifier = identifier;
          UsedNPCType = npcType;
          Stages = stages;
          ShouldTurnArableIntoDirt = turnArableIntoDirt;
          MaxGathersPerRun = maxGathersPerRun;
          RequiredFertility = requiredFertility;
        }

        /// <summary>
        /// Arable land is turned into dirt only when a farm is newly made, not when it is loaded.
        /// </summary>
        public override IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
        {
          if (ShouldTurnArableIntoDirt)
          {
            TurnArableIntoDirt(min, max, owner);
          }

          return new FarmAreaJob(this, owner, min, max);
        }

        /// <summary>
        /// Loading restores the assigned NPC and ignores the extra saved data.
        /// </summary>
        public override IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
        {
          return new FarmAreaJob(this, owner, min, max, npcID);
        }
      }
    }

    /// <summary>
    /// Resends highlights when a player switches active colony, but only once their connection is
    /// ready to receive.
    /// </summary>
    [ModLoader.ModCallback(EModCallbackType.OnActiveColonyChanges, "resend_areajobs")]
    static void OnActiveColonyChange(Player player, Colony previous, Colony next)
    {
      if (player.IsConnectionReady)
        SendData(player);
    }

    /// <summary>
    /// Adds one highlight for each job of the player's active colony. Nothing is added when there
    /// is no active colony.
    /// </summary>
    [ModDocumentation("Sends the registered AreaJobs")]
    [ModCallback(EModCallbackType.OnSendAreaHighlights, "welremex.sendjobareas")]
    static void GatherJobHighlights(Player goal, List<AreaHighlight> list, List<ushort> showWhileHoldingTypes)
    {
      var colony = goal.ActiveColony;
      if (colony != null && jobsByColony.TryGetValue(colony, out var areaJobs))
        for (int i = 0; i < areaJobs.Count; i++)
          list.Add(new AreaHighlight(areaJobs[i]));
    }

    /// <summary>
    /// Adds the bed, crate and command tool types to the list sent by SendData.
    /// </summary>
    [ModDocumentation("Sets default showWhileHoldingTypes")]
    [ModCallback(EModCallbackType.OnSendAreaHighlights, "welremex.defaultholdingtypes")]
    static void GatherShowWhileHoldingTypes(Player goal, List<AreaHighlight> list, List<ushort> showWhileHoldingTypes)
    {
      showWhileHoldingTypes.Add(bed);
      showWhileHoldingTypes.Add(crate);
      showWhileHoldingTypes.Add(commandtool);
    }

    /// <summary>
    /// Fills the buffers through the OnSendAreaHighlights callbacks, then writes the held-item
    /// types with their count first and the areas with their count first. Each area's fields are
    /// written in a fixed order that the client must read in the same way. A missing NPC type is
    /// sent as -1.
    /// </summary>
    public static void SendData(Player goal)
    {
      areaBuffer.Clear();
      showWhileHoldingTypes.Clear();
      ModLoader.Callbacks.OnSendAreaHighlights.Invoke(goal, areaBuffer, showWhileHoldingTypes);

      using (var pooledBytes = ByteBuilder.Get())
      {
        pooledBytes.Write(ClientMessageType.SendAreas);
        pooledBytes.WriteVariable((uint)showWhileHoldingTypes.Count);
        for (int i = 0; i < showWhileHoldingTypes.Count; i++)
          pooledBytes.WriteVariable(showWhileHoldingTypes[i]);
        pooledBytes.WriteVariable((uint)areaBuffer.Count);
        for (int i = 0; i < areaBuffer.Count; i++)
        {
          var areaHighlight = areaBuffer[i];
          pooledBytes.WriteVariable(areaHighlight.AreaJobIndex.Value);
          pooledBytes.WriteVariable(areaHighlight.Minimum);
          pooledBytes.WriteVariable(areaHighlight.Maximum);
          pooledBytes.Write((byte)areaHighlight.MeshType);
          pooledBytes.Write((byte)areaHighlight.AreaType);
          pooledBytes.Write(areaHighlight.TriggerLimitsUI);
          pooledBytes.WriteVariable(areaHighlight.AssociatedNPCType.HasValue ? areaHighlight.AssociatedNPCType.Value.Type : -1);
          pooledBytes.Write((byte)areaHighlight.OverlapTypeSource);
          pooledBytes.Write((byte)areaHighlight.OverlapTypeAllowed);
        }
        NetworkWrapper.Send(pooledBytes, goal);
      }
    }

    /// <summary>
    /// Sends only to owners who are connected and whose active colony is this exact instance.
    /// </summary>
    public static void SendData(Colony colony)
    {
      var owners = colony.ColonyGroup.Owners;
      for(int i = 0; i < owners.Count; i++)
      {
        var goal = owners[i];
        if (goal.ConnectionState == EConnectionState.Connected && ReferenceEquals(goal.ActiveColony, colony))
          SendData(goal);
      }
    }

    /// <summary>
    /// Scratch list used by ClearAreas so removal does not change the list it walks.
    /// </summary>
    private static List<IAreaJob> jobListCache = new List<IAreaJob>();

    /// <summary>
    /// Tells RegisterAreaJob whether to report a job to the job finder as loaded or newly created.
    /// </summary>
    public enum ERegisterType
    {
      Loaded,
      Created
    }
  }
}
