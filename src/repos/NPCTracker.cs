/*
 * Keeps every live NPC in two indexes, by ID and by chunk, and schedules their updates. Update,
 * driven by the mod update callback, seeds two min-heaps whenever the sim heap is empty, one keyed
 * by server milliseconds for UpdateSim and one by seconds for UpdateReal, pulls out every due
 * entry, runs the updates, buffers the returned next-due keys and pushes them back afterwards. An
 * NPC that reports -1 as its real key dies and is removed in one database transaction at the end
 * of Update. Add, Remove and UpdateNPCChunk keep the chunk index in step, which the area queries
 * IterateNPCs and TryGetNear rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockTypes;
using static ServerManager;
using Shared;
using Shared.Notifications;
using Steamworks;
using Welremex;
using Welremex.Collections;
using Welremex.Threading;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BeginWarpQueue = System.Collections.Generic.HashSet<Welremex.Vector3Int>;
using BlockToChangeMap = System.Collections.Generic.Dictionary<ushort, System.Collections.Generic.List<Welremex.Vector3Int>>;
using FileID = FileTable.FileID;
using Vector3Int = Welremex.Vector3Int;
namespace NPC
{
    public static class NPCTracker
    {
        public class Callbacks : ModLoaderInterfaces.IOnSaveWorldMisc, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnLoadWorldMisc, ModLoaderInterfaces.IOnUpdate
        {
            [ModLoader.ModCallback("loadnpcid")]
            public void OnLoadWorldMisc(JObject data)
            {
                // A world without "nextNPCID" leaves the NPCID counter as it was.
                if (data.TryGetValue("nextNPCID", out JToken node))
                    NPCID.SetCurrentNextID(new NPCID(node.Value<int>()));
            }

            [ModLoader.ModCallback("savenpcid")]
            public void OnSaveWorldMisc(JObject data)
            {
                // Stored under the same key that the load callback reads back.
                data["nextNPCID"] = NPCID.GetCurrentNextID().id;
            }

            [ModLoader.ModCallback("npctracker.update")]
            public void OnUpdate()
            {
                NPCTracker.Update();
            }
        }

        public static int Count => npcAll.Count;

        public static void KillAll()
        {
            // The keys are copied to an array first, so the loop does not enumerate npcAll while
            // OnDeath runs; an ID that TryGetNPC no longer finds is skipped.
            foreach (NPCID ID in npcAll.Keys.ToArray())
            {
                if (TryGetNPC(ID, out NPCBase npc))
                {
                    npc.OnDeath(NPCDeath.EReason.Killed);
                }
            }
        }

        public static void Add(NPCBase npc)
        {
            // Dictionary.Add throws on a duplicate ID, before the chunk index is touched.
            npcAll.Add(npc.ID, npc);
            Vector3Int chunk = npc.Position.ToChunk();
            if (npcListByChunk.TryGetValue(chunk, out List<NPCBase> lis))
                lis.Add(npc);
            else
                npcListByChunk[chunk] = new List<NPCBase>(2) { npc };
            // A non-empty sim queue means Update has already seeded the queues, so a late arrival
            // gets its first UpdateSim here; before that, Update's seeding pass schedules it
            // together with every other NPC.
            if (updateQueueSim.Count > 0)
            {
                try
                {
                    npc.UpdateSim(0, out long newSimKey, out double newRealKey);
                    // A real key of -1 marks death; the NPC is only listed here and removed at the
                    // end of the next Update. Keys of zero or below are not queued, so such an NPC
                    // stays tracked but unscheduled in that queue.
                    if (newRealKey == -1d)
                    {
                        npc.OnDeath();
                        npcsToRemove.Add(npc);
                    }
                    else
                    {
                        if (newSimKey > 0)
                            updateQueueSim.Add(newSimKey, npc);
                        if (newRealKey > 0)
                            updateQueueReal.Add(newRealKey, npc);
                    }
                }
                catch (Exception e)
                {
                    // After an exception the NPC stays in both indexes but is in neither queue.
                    Log.WriteException("Error with npc at {0} in first .Update", e, npc.Position);
                }
            }
        }

        public static void Remove(NPCBase npc)
        {
            // The database record and chunk entry are touched only when the ID was registered, so
            // a second call does nothing.
            if (npcAll.Remove(npc.ID))
            {
                SaveManager.WorldDataBase.DeleteNPC(npc.ID);
                // The chunk comes from the current position, which matches the stored list only if
                // UpdateNPCChunk was called on every chunk change.
                Vector3Int chunk = npc.Position.ToChunk();
                if (npcListByChunk.TryGetValue(chunk, out List<NPCBase> lis))
                {
                    lis.Remove(npc);
                }
            }
        }

        public static bool TryRemove(NPCBase npc)
        {
            if (npcAll.Remove(npc.ID))
            {
                SaveManager.WorldDataBase.DeleteNPC(npc.ID);
                Vector3Int chunk = npc.Position.ToChunk();
                // True only when both the ID entry and the chunk-list entry were removed; a false
                // from the chunk side still leaves the ID entry and database record deleted.
                return npcListByChunk.TryGetValue(chunk, out List<NPCBase> lis) && lis.Remove(npc);
            }
            return false;
        }

        public static bool TryGetNPC(NPCID ID, out NPCBase npc)
        {
            return npcAll.TryGetValue(ID, out npc);
        }

        public static void Save()
        {
            foreach (NPCBase npc in npcAll.Values)
            {
                // Invalid NPCs are not written.
                if (npc.IsValid)
                    SaveManager.WorldDataBase.SaveNPC(npc);
            }
        }

        public static void Load()
        {
            foreach (NPCBase npc in SaveManager.WorldDataBase.LoadNPCs())
            {
                if (npc.IsValid)
                {
                    // Each NPC is registered with its colony before the tracker, and threat is
                    // recalculated for each colony group only once all NPCs are loaded.
                    npc.Colony.RegisterNPCOnLoad(npc);
                    NPCTracker.Add(npc);
                }
            }
            var groups = ServerManager.ColonyTracker.ColonyGroupsByID.GetValueEnumerator();
            while (groups.MoveNext())
            {
                groups.Current.RecalculateThreat();
            }
            Log.Write(string.Format("Loaded {0} NPCs", Count));
        }

        public interface INPCIterator { void IterateNPC(NPCBase npc); }
        /// <summary>
        /// Taking the iterator by ref through a generic parameter lets a struct iterator keep its
        /// state across calls without being boxed.
        /// </summary>
        public static void IterateNPCs<TIterator>(Vector3Int minimum, Vector3Int maximum, ref TIterator iterator)
            where TIterator : INPCIterator
        {
            Vector3Int minChunk = minimum.ToChunk();
            Vector3Int maxChunk = maximum.ToChunk();
            // Visits each chunk key from minChunk to maxChunk in steps of 16 on every axis, then
            // filters by exact position, since a chunk can reach beyond the requested box. With
            // chunk keys at multiples of 16, x from 5 to 40 visits 0, 16 and 32.
            for (int x = minChunk.x; x <= maxChunk.x; x += 16)
            {
                for (int y = minChunk.y; y <= maxChunk.y; y += 16)
                {
                    for (int z = minChunk.z; z <= maxChunk.z; z += 16)
                    {
                        if (npcListByChunk.TryGetValue(new Vector3Int(x, y, z), out List<NPCBase> value))
                        {
                            for (int i = 0; i < value.Count; i++)
                            {
                                NPCBase npc = value[i];
                                if (npc.IsValid && npc.Position >= minimum && npc.Position <= maximum)
                                {
                                    iterator.IterateNPC(npc);
                                }
                            }
                        }
                    }
                }
            }

        }
        public static bool TryGetNear(Vector3 posStart, int range, out NPCBase result)
        {
            result = null;
            Vector3Int posi = new Vector3Int(posStart);
            // The chunk cube spans range blocks on each side of the rounded start, but the
            // distance test below keeps only NPCs strictly closer than range, so the cube's
            // corners never match.
            Vector3Int min = (posi - Vector3Int.one * range).ToChunk();
            Vector3Int max = (posi + Vector3Int.one * range).ToChunk();
            // Starting at range squared means a hit must lie strictly inside the radius: with
            // range 3, an NPC at exactly distance 3 gives 9, which is not below 9, and range 0
            // never finds anything.
            double closestSqrMag = range * range;

            for (int x = min.x; x <= max.x; x += 16)
            {
                for (int y = min.y; y <= max.y; y += 16)
                {
                    for (int z = min.z; z <= max.z; z += 16)
                    {
                        if (npcListByChunk.TryGetValue(new Vector3Int(x, y, z), out List<NPCBase> value))
                        {
                            for (int i = 0; i < value.Count; i++)
                            {
                                NPCBase npc = value[i];
                                if (npc.IsValid)
                                {
                                    Vector3 pos = npc.Position.Vector;
                                    double sqrMag = (posStart - pos).sqrMagnitude;
                                    if (sqrMag < closestSqrMag)
                                    {
                                        result = npc;
                                        closestSqrMag = sqrMag;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result != null;
        }

        public static bool Contains(NPCID ID)
        {
            return npcAll.ContainsKey(ID);
        }

        public static void UpdateNPCChunk(NPCID ID, Vector3Int oldChunk, Vector3Int newChunk)
        {
            // The old chunk is expected to have a list; the NPC is found there by ID, taken out
            // and appended to the new chunk's list, which is created with room for two if absent.
            // Emptied lists stay in the dictionary.
            npcListByChunk.TryGetValue(oldChunk, out List<NPCBase> lis);
            NPCBase npc = null;
            for (int i = 0; i < lis.Count; i++)
            {
                if (lis[i].ID == ID)
                {
                    npc = lis[i];
                    lis.RemoveAt(i);
                    break;
                }
            }
            if (npcListByChunk.TryGetValue(newChunk, out lis) && lis != null)
            {
                lis.Add(npc);
            }
            else
                npcListByChunk[newChunk] = new List<NPCBase>(2) { npc };
        }

        /// <summary>
        /// Spatial index keyed by chunk coordinate; each NPC belongs in the list for the chunk of
        /// its position, kept in step by Add, Remove and UpdateNPCChunk.
        /// </summary>
        private static Dictionary<Vector3Int, List<NPCBase>> npcListByChunk = new Dictionary<Vector3Int, List<NPCBase>>();
        private static Dictionary<NPCID, NPCBase> npcAll = new Dictionary<NPCID, NPCBase>();
        /// <summary>
        /// NPCs that reported death during scheduling, removed together at the end of Update.
        /// </summary>
        private static StructList<NPCBase> npcsToRemove = new StructList<NPCBase>(10);
        
        /// <summary>
        /// Min-heap of NPCs keyed by the server millisecond at which UpdateSim is next due.
        /// </summary>
        public static BinaryHeap<long, NPCBase> updateQueueSim = new BinaryHeap<long, NPCBase>(100, null);
        /// <summary>
        /// ThisFrame lists hold the entries extracted this tick; Result lists hold the rescheduled
        /// keys, which go back into the heaps only after both update passes.
        /// </summary>
        private static StructList<(long, NPCBase)> updateQueueSimResult = new StructList<(long, NPCBase)>(100);
        private static StructList<(long, NPCBase)> updateQueueSimThisFrame = new StructList<(long, NPCBase)>(100);
        
        /// <summary>
        /// Same scheme keyed by seconds from Welremex.Time, for UpdateReal.
        /// </summary>
        public static BinaryHeap<double, NPCBase> updateQueueReal = new BinaryHeap<double, NPCBase>(100, null);
        private static StructList<(double, NPCBase)> updateQueueRealResult = new StructList<(double, NPCBase)>(100);
        private static StructList<(double, NPCBase)> updateQueueRealThisFrame = new StructList<(double, NPCBase)>(100);

        /// <summary>
        /// -1 never equals a count, so the first Update on a Steam server always publishes it.
        /// </summary>
        private static int SteamStatColonistCount = -1;
        public static void Update()
        {
            // Seeding pass: every NPC gets UpdateSim with key 0, and both returned keys are queued
            // without the positive checks used elsewhere. It runs again in any tick where the sim
            // heap has emptied while NPCs remain.
            if (updateQueueSim.Count == 0 && npcAll.Count > 0)
            {
                foreach (NPCBase npc in npcAll.Values)
                {
                    try
                    {
                        npc.UpdateSim(0L, out long simKey, out double realKey);
                        
                        if (realKey == -1d)
                        {
                            npc.OnDeath();
                            npcsToRemove.Add(npc);
                        }
                        else
                        {
                            updateQueueSim.Add(simKey, npc);
                            updateQueueReal.Add(realKey, npc);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Error with npc at {0} in initial .Update", e, npc.Position);
                    }
                }
            }

            long ms = ServerTime.MillisecondsSinceStart;
            // Every due entry is drained before any update runs, so heap additions made during the
            // passes cannot feed back into this tick.
            while (updateQueueSim.IsMinKeySmallerThanThis(ms))
            {
                updateQueueSim.ExtractKeyValueMin(out long key, out NPCBase value);
                updateQueueSimThisFrame.Add((key, value));
            }
            

            double d = Welremex.Time.SecondsSinceStartDouble;
            while (updateQueueReal.IsMinKeySmallerThanThis(d))
            {
                updateQueueReal.ExtractKeyValueMin(out double key, out NPCBase value);
                updateQueueRealThisFrame.Add((key, value));
            }
            for (int i = 0; i < updateQueueSimThisFrame.Count; i++)
            {
                ref (long key, NPCBase value) toUpdate = ref updateQueueSimThisFrame.GetAt(i);
                // UpdateSim receives the key it was scheduled for and returns new sim and real
                // keys; -1 as the real key means death, and a key of zero or below leaves that
                // queue unscheduled.
                toUpdate.value.UpdateSim(toUpdate.key, out long newSimKey, out double newRealKey);
                
                if (newRealKey == -1d)
                {
                    toUpdate.value.OnDeath();
                    npcsToRemove.Add(toUpdate.value);
                }
                else
                {
                    if (newSimKey > 0)
                        updateQueueSimResult.Add((newSimKey, toUpdate.value));
                    if (newRealKey > 0)
                        updateQueueRealResult.Add((newRealKey, toUpdate.value));
                }
            }
            for (int i = 0; i < updateQueueRealThisFrame.Count; i++)
            {
                ref (double key, NPCBase value) toUpdate = ref updateQueueRealThisFrame.GetAt(i);
                // An NPC can sit in both lists in the same tick, in which case it goes through
                // both passes.
                toUpdate.value.UpdateReal(toUpdate.key, out double newRealKey);
                if (newRealKey == -1d)
                {
                    toUpdate.value.OnDeath();
                    npcsToRemove.Add(toUpdate.value);
                }
                else if (newRealKey > 0)
                    updateQueueRealResult.Add((newRealKey, toUpdate.value));
            }
            for (int i = 0; i < updateQueueSimResult.Count; i++)
            {
                ref (long key, NPCBase value) toUpdate = ref updateQueueSimResult.GetAt(i);
                updateQueueSim.Add(toUpdate.key, toUpdate.value);
            }
            for (int i = 0; i < updateQueueRealResult.Count; i++)
            {
                ref (double key, NPCBase value) toUpdate = ref updateQueueRealResult.GetAt(i);
                updateQueueReal.Add(toUpdate.key, toUpdate.value);
            }
            // All removals share one database transaction; TryRemove deletes each NPC's record and
            // index entries.
            if (npcsToRemove.Count > 0)
            {
                SaveManager.WorldDataBase.BeginTransaction();
                for (int i = 0; i < npcsToRemove.Count; i++)
                    TryRemove(npcsToRemove[i]);
                SaveManager.WorldDataBase.CommitTransaction();
                npcsToRemove.Clear();
            }

            updateQueueSimThisFrame.Clear();
            updateQueueRealThisFrame.Clear();
            updateQueueSimResult.Clear();
            updateQueueRealResult.Clear();

            // On the two Steam network types the colonist count key is sent only when the count
            // changed; other types skip it.
            switch (NetworkWrapper.NetworkType)
            {
                case Shared.Options.EServerNetworkType.SteamOnline:
                case Shared.Options.EServerNetworkType.SteamNonPublic:
                    {
                        int count = npcAll.Count;
                        if (SteamStatColonistCount != count)
                        {
                            SteamStatColonistCount = count;
                            SteamGameServer.SetKeyValue("_COLONISTCOUNT", count.ToString());
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
