/*
 * Keeps every live monster in two indexes, one by ID and one by chunk key, and answers spatial
 * queries against the chunk index. Load rebuilds monsters from the world database through parsers
 * gathered from mods. Add, Remove and UpdateMonsterChunk keep both indexes in step. Each tick,
 * Update steps the spawner and every monster, then removes those whose update returned false, and
 * ApplyThreadResults applies queued path and move jobs. TryFindAt, FindGuardTarget and
 * IterateMonsters walk the chunk keys covering a box in steps of 16 and test each monster in those
 * chunk lists; filter structs decide which monsters count.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using Recipes;
using UnityEngine;
using ModLoaderInterfaces;
using static ModLoader;
using NPC;
using System.Linq;
using Vector3Int = Welremex.Vector3Int;

namespace Monsters
{
    public static class MonsterTracker
    {
        /// <summary>
        /// Spatial index mapping a chunk key from Position.ToChunk to the monsters in that chunk.
        /// Lists come from poolZombieLists, and an entry is removed once its list becomes empty. If
        /// a query finds a null list, it drops that entry.
        /// </summary>
        static Dictionary<Vector3Int, List<IMonster>> monstersByChunk = new Dictionary<Vector3Int, List<IMonster>>();
        /// <summary>
        /// Primary index by ID. Remove only treats a monster as known when its ID is present here.
        /// </summary>
        static Dictionary<NPCID, IMonster> allMonsters = new Dictionary<NPCID, IMonster>();
        /// <summary>
        /// Scratch list that Update reuses to defer removals until after its dictionary loop ends.
        /// Removing from allMonsters while enumerating it would invalidate the enumerator.
        /// </summary>
        static List<IMonster> monsterRemovable = new List<IMonster>();

        /// <summary>
        /// Optional. When set, Update calls it every tick before the chunk-load check, so spawning
        /// runs even while the initial load is unfinished.
        /// </summary>
        public static IMonsterSpawner MonsterSpawner = null;

        public static int Count { get { return allMonsters.Count; } }


        /// <summary>
        /// Drained by ApplyThreadResults, which applies and returns each job and then clears the
        /// list.
        /// </summary>
        public static List<Zombie.ZombieGoalFindingJob> ZombiePathJobs = new List<Zombie.ZombieGoalFindingJob>();
        public static List<Zombie.ZombieMoveValidJob> ZombieMoveJobs = new List<Zombie.ZombieMoveValidJob>();

        /// <summary>
        /// Pool of chunk lists shared by Add and UpdateMonsterChunk. The Clear callback empties a
        /// list so that a reused list starts with no monsters.
        /// </summary>
        static ObjectPool<List<IMonster>> poolZombieLists = new ObjectPool<List<IMonster>>(null, 10, list => list.Clear(), null);

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it bypass the chunk
        /// index.
        /// </summary>
        public static Dictionary<NPC.NPCID, IMonster> GetAllMonstersByID()
        {
            return allMonsters;
        }

        public static Dictionary<Vector3Int, List<IMonster>> GetAllMonstersByChunk()
        {
            return monstersByChunk;
        }

        public static bool Contains(NPC.NPCID ID)
        {
            return allMonsters.ContainsKey(ID);
        }

        public static bool TryGetMonsterByID(NPC.NPCID ID, out IMonster monster)
        {
            return allMonsters.TryGetValue(ID, out monster);
        }

        public static int MonstersTotal
        {
            get { return allMonsters.Count; }
        }

        /// <summary>
        /// Ragdolls every monster that has no original goal, plus those whose goal colony the
        /// player owns. The values are copied to a list first, so the loop does not enumerate
        /// allMonsters directly while callbacks run.
        /// </summary>
        public static void KillAllZombies(Players.Player player)
        {
            allMonsters.Values.ToList().ForEach(monster =>
            {
                if (monster.OriginalGoal == null || player.OwnsColony(monster.OriginalGoal))
                {
                    monster.OnRagdoll();
                }
            });
        }

        public static void Load()
        {
            // Mods fill this map through OnGatherMonsterParsers. Each NPC type maps to a function
            // that builds a monster from its saved record.
            Dictionary<NPCType, System.Func<Saving.WorldDB.MonsterData, IMonster>> parsers = new Dictionary<NPCType, Func<Saving.WorldDB.MonsterData, IMonster>>();

            ModLoader.Callbacks.OnGatherMonsterParsers.Invoke(parsers);

            foreach (Saving.WorldDB.MonsterData data in ServerManager.SaveManager.WorldDataBase.ExtractMonsters())
            {
                try
                {

                    // Records whose type has no parser are skipped silently. Built monsters that
                    // report IsValid false are dropped rather than added.
                    if (parsers.TryGetValue(new NPCType(data.NpcType), out Func<Saving.WorldDB.MonsterData, IMonster> value))
                    {
                        var monster = value(data);
                        if (monster.IsValid)
                        {
                            Add(monster);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A failure in one record is logged with its ID and position, and loading
                    // continues with the next record.
                    Welremex.Log.WriteException($"Exception loading a monster; ID {data.NpcID} at {data.PosX}, {data.PosY}, {data.PosZ}", ex);
                }
            }
        }

        /// <summary>
        /// Selects which filter struct the non-generic overloads pass to the generic searches. A
        /// value outside these cases throws NotImplementedException in those overloads.
        /// </summary>
        public enum EMonsterFilter
        {
            Any,
            Unslowed,
            Atleast1000hp,
            Unpoisoned,
            UnpoisonedAtleast1000hp
        }

        public struct FilterUnpoisoned : IMonsterFilter
        {
            /// <summary>
            /// Passes when the effects system reports no effect on this monster's ID.
            /// </summary>
            public bool PassesFilter(IMonster monster)
            {
                return ServerManager.Effects.IsEffected(monster.ID) == false;
            }
        }

        public struct FilterUnpoisonedAtleast1000hp : IMonsterFilter
        {
            public bool PassesFilter(IMonster monster)
            {
                // Health is checked first, so the effects lookup only runs for monsters with at
                // least 1000 health.
                return monster.CurrentHealth >= 1000f && ServerManager.Effects.IsEffected(monster.ID) == false;
            }
        }

        public struct FilterUnslowed : IMonsterFilter
        {
            public bool PassesFilter(IMonster monster)
            {
                // A multiplier below 1 counts as slowed, so exactly 1 or faster passes.
                return monster.MovementSpeedMultiplier >= 1;
            }
        }

        public struct FilterAny : IMonsterFilter
        {
            public bool PassesFilter(IMonster monster)
            {
                return true;
            }
        }

        public struct FilterMin1000 : IMonsterFilter
        {
            public bool PassesFilter(IMonster monster)
            {
                return monster.CurrentHealth >= 1000f;
            }
        }

        /// <summary>
        /// Maps the enum to a filter struct, letting the generic search call PassesFilter on a
        /// default struct instance rather than an interface object.
        /// </summary>
        public static bool TryFindAt(Vector3Int pos, EMonsterFilter filter, out IMonster monster)
        {
            switch (filter)
            {
                case EMonsterFilter.Any: return TryFindAt<FilterAny>(pos, out monster);
                case EMonsterFilter.Atleast1000hp: return TryFindAt<FilterMin1000>(pos, out monster);
                case EMonsterFilter.Unslowed: return TryFindAt<FilterUnslowed>(pos, out monster);
                case EMonsterFilter.Unpoisoned: return TryFindAt<FilterUnpoisoned>(pos, out monster);
                case EMonsterFilter.UnpoisonedAtleast1000hp: return TryFindAt<FilterUnpoisonedAtleast1000hp>(pos, out monster);
                default:
                    throw new NotImplementedException(filter.ToString());
            }
        }

        /// <summary>
        /// Looks only in the chunk containing pos. It returns the first valid monster, in list
        /// order, whose Position equals pos exactly and which passes the filter.
        /// </summary>
        public static bool TryFindAt<T>(Vector3Int pos, out IMonster monster, T filterInstance = default) where T : IMonsterFilter
        {
            Vector3Int chunk = pos.ToChunk();

            if (monstersByChunk.TryGetValue(chunk, out List<IMonster> monsters))
            {
                // A null list entry is removed, and the search ends with no match.
                if (monsters == null)
                {
                    monstersByChunk.Remove(chunk);
                    monster = null;
                    return false;
                }

                for (int i = 0; i < monsters.Count; i++)
                {
                    var monsterItem = monsters[i];

                    if (monsterItem.IsValid && monsterItem.Position == pos && filterInstance.PassesFilter(monsterItem))
                    {
                        monster = monsterItem;
                        return true;
                    }
                }
            }

            monster = null;
            return false;
        }

        public static bool TryFindAt(Welremex.Collections.StructList<Vector3Int> positions, EMonsterFilter filter, out IMonster monster)
        {
            switch (filter)
            {
                case EMonsterFilter.Any: return TryFindAt<FilterAny>(positions, out monster);
                case EMonsterFilter.Atleast1000hp: return TryFindAt<FilterMin1000>(positions, out monster);
                case EMonsterFilter.Unslowed: return TryFindAt<FilterUnslowed>(positions, out monster);
                case EMonsterFilter.Unpoisoned: return TryFindAt<FilterUnpoisoned>(positions, out monster);
                case EMonsterFilter.UnpoisonedAtleast1000hp: return TryFindAt<FilterUnpoisonedAtleast1000hp>(positions, out monster);
                default:
                    throw new NotImplementedException(filter.ToString());
            }
        }

        /// <summary>
        /// Builds the bounding box of positions, walks each chunk key inside it, and returns the
        /// first valid, filtered monster whose position is one of the given positions. The result
        /// is the first hit in x, y, z chunk order, not the nearest. positions[0] is read
        /// unconditionally, so the list needs at least one position.
        /// </summary>
        public static bool TryFindAt<T>(Welremex.Collections.StructList<Vector3Int> positions, out IMonster monster, T filterInstance = default) where T : IMonsterFilter
        {

            Vector3Int minimum = positions[0];
            Vector3Int maximum = positions[0];
            for (int i = 1; i < positions.Count; i++)
            {
                var pos = positions[i];
                minimum = Welremex.Vector3Int.Min(minimum, pos);
                maximum = Welremex.Vector3Int.Max(maximum, pos);
            }

            // Example with chunk keys 16 apart, as the loops step: positions (3,0,5) and (20,0,2)
            // give the box (3,0,2) to (20,0,5). The x loop visits two chunk keys, and y and z
            // visit one each.
            Vector3Int chunkMinimum = minimum.ToChunk();
            Vector3Int chunkMaximum = maximum.ToChunk();

            for (int x = chunkMinimum.x; x <= chunkMaximum.x; x += 16)
            {
                for (int y = chunkMinimum.y; y <= chunkMaximum.y; y += 16)
                {
                    for (int z = chunkMinimum.z; z <= chunkMaximum.z; z += 16)
                    {
                        Vector3Int chunk = new Vector3Int(x, y, z);
                        if (monstersByChunk.TryGetValue(chunk, out List<IMonster> monsters))
                        {
                            if (monsters == null)
                            {
                                monstersByChunk.Remove(chunk);
                                monster = null;
                                return false;
                            }

                            for (int c = 0; c < monsters.Count; c++)
                            {
                                var monsterItem = monsters[c];
                                if (monsterItem.IsValid && filterInstance.PassesFilter(monsterItem))
                                {
                                    var monsterPos = monsterItem.Position;
                                    // The cheap box test comes first, so the linear scan of
                                    // positions only runs for monsters inside the bounding box.
                                    if (monsterPos >= minimum && monsterPos <= maximum)
                                    {
                                        if (ContainsPosition<T>(ref positions, monsterPos))
                                        {
                                            monster = monsterItem;
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            monster = null;
            return false;

        }

        /// <summary>
        /// Linear search, so its cost grows with the number of positions for each monster that
        /// passes the box test.
        /// </summary>
        internal static bool ContainsPosition<T>(ref Welremex.Collections.StructList<Vector3Int> position, Vector3Int pos) where T : IMonsterFilter
        {
            for (int i = 0; i < position.Count; i++)
            {
                if (position[i] == pos)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Line-of-sight cache keyed by a block's chunk-local index. FindGuardTarget clears it for
        /// each chunk it scans, so keys from different chunks do not mix, and monsters sharing a
        /// block reuse one CanSee result.
        /// </summary>
        static Welremex.Collections.SortedList<ushort, bool> KnownCanSees = new Welremex.Collections.SortedList<ushort, bool>(100);

        public static IMonster FindGuardTarget(Vector3Int posStart, int range, float preferedHealth, EMonsterFilter filter)
        {
            switch (filter)
            {
                case EMonsterFilter.Any: return FindGuardTarget<FilterAny>(posStart, range, preferedHealth);
                case EMonsterFilter.Atleast1000hp: return FindGuardTarget<FilterMin1000>(posStart, range, preferedHealth);
                case EMonsterFilter.Unslowed: return FindGuardTarget<FilterUnslowed>(posStart, range, preferedHealth);
                case EMonsterFilter.Unpoisoned: return FindGuardTarget<FilterUnpoisoned>(posStart, range, preferedHealth);
                case EMonsterFilter.UnpoisonedAtleast1000hp: return FindGuardTarget<FilterUnpoisonedAtleast1000hp>(posStart, range, preferedHealth);
                default:
                    throw new NotImplementedException(filter.ToString());
            }
        }

        /// <summary>
        /// Scores every monster in range from the chunks overlapping the box posStart ± range. It
        /// returns the visible, filter-passing monster with the highest score, or null if none
        /// qualifies.
        /// </summary>
        public static IMonster FindGuardTarget<T>(Vector3Int posStart, int range, float preferedHealth,
            T filterInstance = default) where T : IMonsterFilter
        {
            // The box spans range on each axis while the distance test below is spherical, so
            // corner chunks only add candidates that are then rejected.
            Vector3Int chunkMinimum = (posStart - Vector3Int.one * range).ToChunk();
            Vector3Int chunkMaximum = (posStart + Vector3Int.one * range).ToChunk();

            float bestScore = float.MinValue;
            IMonster bestMonster = null;
            var fromPos = posStart.Vector;
            var searchRange = range;
            for (int x = chunkMinimum.x; x <= chunkMaximum.x; x += 16)
            {
                for (int y = chunkMinimum.y; y <= chunkMaximum.y; y += 16)
                {
                    for (int z = chunkMinimum.z; z <= chunkMaximum.z; z += 16)
                    {

                        if (monstersByChunk.TryGetValue(new Vector3Int(x, y, z), out List<IMonster> monsters))
                        {
                            if (monsters == null)
                            {
                                monstersByChunk.Remove(new Vector3Int(x, y, z));
                                continue;
                            }

                            KnownCanSees.Clear(false);
                            for (int j = 0; j < monsters.Count; j++)
                            {
                                var monster = monsters[j];

                                Vector3 aimFor = monster.PositionToAimFor;

                                var dist = Vector3.Distance(fromPos, aimFor);

                                // Distance is measured to PositionToAimFor, and a monster exactly
                                // at range is excluded.
                                if (dist >= searchRange)
                                {
                                    continue;
                                }

                                // The distance term runs from 1.0 at distance 0 down toward 0.85
                                // at range. For example, range 20 and distance 10 give 0.85 + 0.15
                                // * 0.5 = 0.925.
                                var score = 0.85f + 0.15f * (1f - dist / searchRange);

                                var monsterHP = monster.CurrentHealth;
                                // The health term rewards targets near preferedHealth. Below it,
                                // the bonus rises from 0.3 to 0.75; for example, preferred 100 and
                                // health 50 add 0.3 + 0.45 * 0.5 = 0.525.
                                if (monsterHP < preferedHealth)
                                {
                                    score += .3f + .45f * (monsterHP / preferedHealth);
                                }
                                else
                                {
                                    score += 0.75f;
                                    // Overage is health beyond the preferred value, as a multiple
                                    // of it. Up to 3 it costs 0.1 each, and beyond 3 it costs a
                                    // further 0.015 each. With preferred 100, health 300 gives
                                    // overage 2 and 0.75 - 0.2 = 0.55, while health 600 gives
                                    // overage 5 and 0.75 - 0.03 - 0.3 = 0.42.
                                    var overage = (monsterHP - preferedHealth) / preferedHealth;
                                    if (overage > 3)
                                    {
                                        score += -0.015f * (overage - 3);
                                    }
                                    score += -0.1f * Welremex.Math.Min(3f, overage);
                                }

                                // The score is compared before the filter and line-of-sight
                                // checks, so those costlier tests only run for monsters that would
                                // become the new best.
                                if (score > bestScore)
                                {
                                    if (filterInstance.PassesFilter(monster))
                                    {
                                        // The cache key is the monster's block index within its
                                        // chunk, cast to ushort.
                                        var key = (ushort)monster.Position.ToChunkLocal().Index;

                                        bool canSee;
                                        if (KnownCanSees.Contains(key, out int index))
                                        {
                                            canSee = KnownCanSees.GetValueAtIndex(index);
                                        }
                                        else
                                        {

                                            // The cached result is traced from fromPos to the aim
                                            // point of the first monster checked at that block.
                                            // Later monsters at the same block reuse it.
                                            canSee = VoxelPhysics.CanSee(fromPos, aimFor);

                                            KnownCanSees.Add(key, canSee, index);
                                        }

                                        // A hidden monster is skipped and bestScore stays
                                        // unchanged, so a lower-scoring visible monster can still
                                        // win.
                                        if (canSee)
                                        {
                                            bestMonster = monster;
                                            bestScore = score;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return bestMonster;
        }
        public interface IMonsterFilter
        {
            bool PassesFilter(IMonster monster);
        }

        public interface IMonsterForeach
        {
            void IterateMonster(IMonster monster);
        }

        /// <summary>
        /// Calls the callback for each monster whose Position lies in the box from minimum to
        /// maximum, visiting the chunk keys that cover the box. Unlike the searches, it applies no
        /// IsValid check or filter. The callback is passed by ref, so state changed inside a struct
        /// callback stays visible to the caller.
        /// </summary>
        public static void IterateMonsters<TCallback>(Vector3Int minimum, Vector3Int maximum, ref TCallback callbackInstance) where TCallback : IMonsterForeach
        {
            Vector3Int chunkMinimum = minimum.ToChunk();
            Vector3Int chunkMaximum = maximum.ToChunk();

            for (int x = chunkMinimum.x; x <= chunkMaximum.x; x += 16)
            {
                for (int y = chunkMinimum.y; y <= chunkMaximum.y; y += 16)
                {
                    for (int z = chunkMinimum.z; z <= chunkMaximum.z; z += 16)
                    {
                        if (monstersByChunk.TryGetValue(new Vector3Int(x, y, z), out List<IMonster> monsters))
                        {
                            if (monsters == null)
                            {
                                monstersByChunk.Remove(new Vector3Int(x, y, z));
                                continue;
                            }

                            for (int c = 0; c < monsters.Count; c++)
                            {
                                var monsterItem = monsters[c];
                                var monsterPos = monsterItem.Position;
                                if (monsterPos >= minimum && monsterPos <= maximum)
                                {
                                    callbackInstance.IterateMonster(monsterItem);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the monster with this ID from oldChunk's list to newChunk's list, expecting it to
        /// be listed under oldChunk. An emptied old list goes back to the pool and its key is
        /// removed. A new list is taken from the pool when newChunk has none.
        /// </summary>
        public static void UpdateMonsterChunk(Vector3Int oldChunk, Vector3Int newChunk, NPCID ID)
        {
            monstersByChunk.TryGetValue(oldChunk, out List<IMonster> ChunkMonsters);
            IMonster monster = null;
            for (int i = 0; i < ChunkMonsters.Count; i++)
            {
                if (ChunkMonsters[i].ID == ID)
                {
                    monster = ChunkMonsters[i];
                    ChunkMonsters.RemoveAt(i);
                    break;
                }
            }

            if (ChunkMonsters.Count == 0)
            {
                poolZombieLists.Return(ChunkMonsters);
                monstersByChunk.Remove(oldChunk);
            }

            if (monstersByChunk.TryGetValue(newChunk, out ChunkMonsters) && ChunkMonsters != null)
            {
                ChunkMonsters.Add(monster);
            }
            else
            {
                ChunkMonsters = poolZombieLists.Get();
                ChunkMonsters.Add(monster);
                monstersByChunk[newChunk] = ChunkMonsters;
            }
        }

        /// <summary>
        /// Overwrites any entry with the same ID in allMonsters but always appends to the chunk
        /// list, so adding the same monster twice lists it twice in its chunk.
        /// </summary>
        public static void Add(IMonster monster)
        {
            // The chunk comes from the current Position, so Remove and UpdateMonsterChunk must
            // compute the same chunk to find this entry later.
            var chunkPosition = monster.Position.ToChunk();

            allMonsters[monster.ID] = monster;

            if (monstersByChunk.TryGetValue(chunkPosition, out var monsters) && monsters != null)
            {
                monsters.Add(monster);
            }
            else
            {
                monsters = poolZombieLists.Get();
                monsters.Add(monster);
                monstersByChunk[chunkPosition] = monsters;
            }
        }

        /// <summary>
        /// Finds the chunk from the monster's current Position, so the chunk index must already
        /// reflect its latest move. Each mismatch is logged as a warning rather than thrown, and an
        /// emptied chunk list is unlinked from the map.
        /// </summary>
        public static void Remove(IMonster monster)
        {
            if (allMonsters.Remove(monster.ID))
            {
                var chunkPosition = monster.Position.ToChunk();
                if (monstersByChunk.TryGetValue(chunkPosition, out var monsters) && monsters != null)
                {
                    if (monsters.Remove(monster))
                    {
                        if (monsters.Count == 0)
                        {
                            monstersByChunk.Remove(chunkPosition);
                        }
                    }
                    else
                    {
                        Log.WriteWarning($"Removing monster type {monster.GetType()} ID {monster.ID}, but it wasn't present in the spatial storage");
                    }
                }
                else
                {
                    Log.WriteWarning($"Removing monster type {monster.GetType()} ID {monster.ID}, but it wasn't present in the spatial storage");
                }
            }
            else
            {
                Log.WriteWarning($"Tried removing monster type {monster.GetType()} ID {monster.ID}, but the ID wasn't present in storage");
            }
        }

        /// <summary>
        /// Monster updates wait until the chunk queue finishes its initial load. A null ChunkQueue
        /// does not hold them back.
        /// </summary>
        public static void Update()
        {
            if (MonsterSpawner != null)
            {
                MonsterSpawner.Update();
            }

            if (ServerManager.ChunkQueue != null && ServerManager.ChunkQueue.CompletedInitialLoad == false)
            {
                return;
            }

            // Monsters whose Update returns false are collected here and removed after the loop.
            foreach (var monster in allMonsters.Values)
            {
                if (monster.Update() == false)
                {
                    monsterRemovable.Add(monster);
                }
            }

            if (monsterRemovable.Count > 0)
            {
                for (int i = 0; i < monsterRemovable.Count; i++)
                {
                    Remove(monsterRemovable[i]);
                }
                monsterRemovable.Clear();
            }
        }

        /// <summary>
        /// Applies path results before move results. Each job is returned right after its result is
        /// applied.
        /// </summary>
        public static void ApplyThreadResults()
        {
            if (ZombiePathJobs.Count > 0)
            {
                for (int i = 0; i < MonsterTracker.ZombiePathJobs.Count; i++)
                {
                    MonsterTracker.ZombiePathJobs[i].ApplyResult();
                    MonsterTracker.ZombiePathJobs[i].Return();
                }
                MonsterTracker.ZombiePathJobs.Clear();
            }
            if (ZombieMoveJobs.Count > 0)
            {
                for (int i = 0; i < MonsterTracker.ZombieMoveJobs.Count; i++)
                {
                    MonsterTracker.ZombieMoveJobs[i].ApplyResult();
                    MonsterTracker.ZombieMoveJobs[i].Return();
                }
                MonsterTracker.ZombieMoveJobs.Clear();
            }
        }

        public class Callbacks : IOnUpdate, IModCallbackConsumer, IOnUpdateStart, IAfterItemTypesDefined
        {
            /// <summary>
            /// Ordered after the callback named in ModCallbackDependsOn, so monsters load after
            /// colonies.
            /// </summary>
            [ModLoader.ModCallback("monstertracker.load"), ModLoader.ModCallbackDependsOn("welremex.server.endloadcolonies")]
            public void AfterItemTypesDefined()
            {
                MonsterTracker.Load();
            }

            [ModLoader.ModCallback("monstertracker.update")]
            public void OnUpdate()
            {
                MonsterTracker.Update();
            }

            [ModLoader.ModCallback("monstertracker.applythreadresults")]
            public void OnUpdateStart()
            {
                MonsterTracker.ApplyThreadResults();
            }
        }
    }
}
