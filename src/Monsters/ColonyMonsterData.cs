/*
 * Keeps a colony's pending monster schedule: a list of spawn entries, an expiration time and an HP
 * amount carried into the next wave. Each entry holds a monster type, a start and end time, a
 * target count, a spawned count and an in-flight count. Refresh rebuilds the schedule: it consumes
 * NextHPReduction, moves expiration and the wave start to fixed hours relative to the current game
 * day, then turns threat into an HP budget and splits it into monster counts by tier. Spawn
 * progress is reported back through RequeueMonster and SpawnedMonster, and the data round-trips
 * through the colony JSON under "monsterData".
 */
using System;
using NPC;
using Unity.Mathematics;
using Newtonsoft.Json.Linq;
using static TimeCycle;
using static TimeCycle.GameTimeSpan;
using Welremex;
using Welremex.Collections;
using Math = Welremex.Math;

namespace Monsters
{
    public struct ColonyMonsterData
    {
        /// <summary>
        /// Can be left unallocated, for example after loading JSON with no "spawns"; the static
        /// AddWave allocates it on demand.
        /// </summary>
        public StructList<SpawnEntry> Spawns;
        /// <summary>
        /// Absolute game time; CheckIsExpired treats the data as expired from this moment on, and
        /// serialization is skipped once it has passed.
        /// </summary>
        public GameTimeSpan ExpirationDate;
        /// <summary>
        /// HP subtracted from the next wave's scaled budget in Refresh, then reset to 0 so it
        /// applies once.
        /// </summary>
        public float NextHPReduction;

        public struct SpawnEntry
        {
            public GameTimeSpan StartTime;
            public GameTimeSpan EndTime;
            public int Spawns;
            public int Spawned;
            /// <summary>
            /// Not persisted; the loader always sets it back to 0.
            /// </summary>
            public int SpawnsInFlight;

            public NPCType MonsterType;

            public SpawnEntry(NPCType MonsterType, GameTimeSpan StartTime, float inGameSeconds, int Spawns)
            {
                this.Spawns = Spawns;
                this.MonsterType = MonsterType;
                this.StartTime = StartTime;
                // The window length is given in game seconds, so 3600 ends the entry one game hour
                // after StartTime.
                EndTime = StartTime.Add(FromGameSeconds(inGameSeconds));
                Spawned = 0;
                SpawnsInFlight = 0;
            }

            public bool IsExpired(GameTimeSpan timeNow)
            {
                // The end is inclusive: at exactly EndTime the entry already counts as expired.
                return timeNow >= EndTime;
            }
        }

        public static ColonyMonsterData CreateSimpleWave(NPCType type, int count, float gameHours)
        {
            var result = new ColonyMonsterData();
            // Expiration falls 12 game hours after the spawn window closes; with gameHours 2 the
            // data expires 14 hours from now.
            result.ExpirationDate = TotalTime.Add(GameTimeSpan.FromGameHours(gameHours + 12f));
            result.Spawns = new StructList<SpawnEntry>(3);
            result.Spawns.Add(new SpawnEntry(type, TotalTime, gameHours * 3600f, count));

            return result;
        }


        public static ColonyMonsterData CreateFromColonyJSON(JObject root)
        {
            var result = new ColonyMonsterData();

            if (!root.TryGetValue("monsterData", out JObject toReturn))
                return result;

            // Stored as raw TimeSpan ticks, the same form SerializeToColonyJSON writes.
            result.ExpirationDate.Value = new TimeSpan(toReturn.Value<long>("expiration"));
            // Missing keys read back as 0, which matches the serializer leaving out "hpreduction"
            // when it is zero.
            result.NextHPReduction = toReturn.Value<float>("hpreduction");

            if (!toReturn.TryGetValue("spawns", out JArray array))
                return result;

            // Capacity is at least 1, so an empty "spawns" array still yields an allocated list.
            result.Spawns = new StructList<SpawnEntry>(math.max(1, array.Count));
            for (int i = 0; i < array.Count; i++)
            {
                var spawn = array[i] as JObject;
                result.Spawns.Add(new SpawnEntry
                {
                    EndTime = FromGameTicks(spawn.Value<long>("end")),
                    StartTime = FromGameTicks(spawn.Value<long>("start")),
                    Spawns = spawn.Value<int>("count"),
                    Spawned = spawn.Value<int>("spawned"),
                    MonsterType = new NPCType(spawn.Value<ushort>("type")),
                    SpawnsInFlight = 0
                });
            }
            return result;
        }



        public void SerializeToColonyJSON(JObject json)
        {
            // Expired data writes nothing, so a later load finds no "monsterData" and returns
            // defaults.
            if (ExpirationDate <= TotalTime)
                return;

            var toReturn = new JObject();
            json["monsterData"] = toReturn;

            toReturn["expiration"] = ExpirationDate.Value.Ticks;
            if (NextHPReduction != 0)
                toReturn["hpreduction"] = NextHPReduction;

            // An empty list writes no "spawns" key; loading then leaves Spawns unallocated.
            if (Spawns.Count > 0)
            {
                var array = new JArray();
                toReturn["spawns"] = array;

                for (int i = 0; i < Spawns.Count; i++)
                {
                    // Reads by reference so the struct entry isn't copied per element.
                    ref var spawn = ref Spawns.GetAt(i);
                    array.Add(new JObject()
                    {
                        {"end", spawn.EndTime.Value.Ticks },
                        {"start", spawn.StartTime.Value.Ticks },
                        {"count", spawn.Spawns },
                        {"spawned", spawn.Spawned },
                        {"type", spawn.MonsterType.Type }
                    });
                }
            }
        }

        public bool CheckIsExpired(GameTimeSpan timeNow)
        {
            return timeNow >= ExpirationDate;
        }

        public void Refresh(Colony colony, GameTimeSpan timeNow)
        {
            // The reduction is captured and cleared first, so it is consumed even when the threat
            // check below returns early.
            var hpReduction = NextHPReduction;
            NextHPReduction = 0;

            // Expiration and wave start move forward even when there is no threat; on that early
            // return Spawns keeps its old entries.
            InternalSetExpiration(timeNow, out var waveStart);

            var localThreat = colony.ColonyThreat.GetThreatLevel(colony.ColonyGroup);
            if (localThreat <= 0)
                return;

            var colonyGroup = colony.ColonyGroup;
            var totalThreat = colonyGroup.GetTotalMonsterThreat();
            // Difficulty scaling multiplies the whole group budget before the reduction is
            // subtracted.
            var colonyScaling = colonyGroup.DifficultySetting.GetSetting().MonsterScaling;

            InternalAddWaves(waveStart, localThreat, totalThreat, hpReduction, colonyScaling);
        }
        /// <summary>
        /// This assumes the entire contents of this monsterdata only contain this current wave. This is the case the first time this is called but not afterwards. So just be careful with this.
        /// </summary>
        public float InternalSumHPOfCurrentWave()
        {
            // Sums initialHealth times the planned count; types without monster settings add
            // nothing, and already spawned monsters are still counted.
            var toReturn = 0f;
            for (int i = 0; i < Spawns.Count; i++)
            {
                ref var spawn = ref Spawns.GetAt(i);
                if (!spawn.MonsterType.TryGetSettings(out NPCTypeMonsterSettings monsterSettings))
                    continue;

                toReturn += monsterSettings.initialHealth * spawn.Spawns;
            }

            return toReturn;
        }
        /// <summary>
        /// This assumes the entire contents of this monsterdata only contain this current wave. This is the case the first time this is called but not afterwards. So just be careful with this.
        /// </summary>
        public int InternalSumCountOfCurrentWave()
        {
            // Counts planned monsters, including those already spawned or in flight.
            var toReturn = 0;
            for (int i = 0; i < Spawns.Count; i++)
            {
                ref var spawn = ref Spawns.GetAt(i);
                toReturn += spawn.Spawns;
            }

            return toReturn;
        }
        public GameTimeSpan InternalGetFirstSpawn()
        {
            // An empty list returns a default GameTimeSpan rather than a real time.
            if (Spawns.Count == 0)
                return new GameTimeSpan();

            var toReturn = Spawns[0].StartTime;

            for (int i = 1; i < Spawns.Count; i++)
            {
                if (Spawns.GetAt(i).StartTime < toReturn)
                    toReturn = Spawns.GetAt(i).StartTime;
            }

            return toReturn;
        }

        public void InternalSetExpiration(GameTimeSpan timeNow, out GameTimeSpan waveStart)
        {
            // Integer division truncates to the start of the current game day: at day 3, 07:00
            // this gives day 3, 00:00.
            var WaveEndsTicks = (timeNow.Value.Ticks / TimeSpan.TicksPerDay) * TimeSpan.TicksPerDay;

            // From that boundary the wave starts at 20:00 the same day and the data expires at
            // 18:00 the next day, 42 hours later.
            ExpirationDate = FromGameTicks(WaveEndsTicks + 42 * TimeSpan.TicksPerHour);
            waveStart = FromGameTicks(WaveEndsTicks + 20 * TimeSpan.TicksPerHour);
        }

        /// <summary>
        /// Below 200 threat the HP is cubic: 100 threat gives 0.003·1,000,000 + 2,500 = 5,500. Each
        /// point above 200 adds a flat 525, so 250 threat gives 29,000 + 50·525 = 55,250.
        /// </summary>
        public static float CalculateWaveHP(float totalThreat)
        {
            var toReturn = 0f;
            if (totalThreat > 200)
            {
                toReturn += (totalThreat - 200) * 525;
                totalThreat = 200;
            }
            toReturn += 0.003f * totalThreat * totalThreat * totalThreat + 25 * totalThreat;

            return toReturn;
        }
        public void InternalAddWaves(GameTimeSpan waveStart, float localThreat, float totalThreat, float hpReduction, float hpScaling)
        {
            // Earlier entries are dropped, including their spawned and in-flight counts.
            Spawns.ClearBlittables();
            if (localThreat <= 0)
                return;

            var totalHPToSpawn = CalculateWaveHP(totalThreat) * hpScaling;
            totalHPToSpawn -= hpReduction;

            if (totalHPToSpawn <= 0)
                return;

            // The colony gets its share of the group budget: local 30 of total 100 with a budget
            // of 5,500 leaves 1,650 HP to place.
            var localHPLeft = localThreat / totalThreat * totalHPToSpawn;

            // Tiers run from large to small, and each fires only while the remaining HP is above
            // its floor. In every tier the weights times the monster HP add up to the tier's
            // width; in this tier 250+1,500+5,250+33,000+60,000+50,000 = 150,000. So a tier spends
            // roughly the HP above its floor and hands about the floor down to the next tier. The
            // fraction is computed once, before the tier's adds reduce localHPLeft.
            if (localHPLeft > 200000f)
            {
                // Above 350,000 the fraction exceeds 1, and counts keep growing linearly.
                var percentageOfSpawnAbove = (localHPLeft - 200000f) * (1.0f / (350000f - 200000f));
                Add(ref Spawns, MonsterSpawner.Monster25, 25, Math.FloorToInt(percentageOfSpawnAbove * 10f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster100, 100, Math.FloorToInt(percentageOfSpawnAbove * 15f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster250, 250, Math.FloorToInt(percentageOfSpawnAbove * 21f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster1500, 1500, Math.FloorToInt(percentageOfSpawnAbove * 22f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster5000, 5000, Math.FloorToInt(percentageOfSpawnAbove * 12f), ref localHPLeft, waveStart);
                // Ceiling instead of floor: any HP above 200,000 yields at least one of this type,
                // which can spend up to 25,000 more than the fraction covers.
                Add(ref Spawns, MonsterSpawner.Monster25000, 25000, Math.CeilToInt(percentageOfSpawnAbove * 2f), ref localHPLeft, waveStart);
            }
            if (localHPLeft > 100000f)
            {
                var percentageOfSpawnAbove = (localHPLeft - 100000f) * (1.0f / (200000f - 100000f));
                Add(ref Spawns, MonsterSpawner.Monster25, 25, Math.FloorToInt(percentageOfSpawnAbove * 10f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster100, 100, Math.FloorToInt(percentageOfSpawnAbove * 15f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster250, 250, Math.FloorToInt(percentageOfSpawnAbove * 23f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster1500, 1500, Math.FloorToInt(percentageOfSpawnAbove * 25f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster5000, 5000, Math.FloorToInt(percentageOfSpawnAbove * 11f), ref localHPLeft, waveStart);
            }
            if (localHPLeft > 50000f)
            {
                var percentageOfSpawnAbove = (localHPLeft - 50000f) * (1.0f / (100000f - 50000f));
                Add(ref Spawns, MonsterSpawner.Monster25, 25, Math.FloorToInt(percentageOfSpawnAbove * 20f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster100, 100, Math.FloorToInt(percentageOfSpawnAbove * 20f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster250, 250, Math.FloorToInt(percentageOfSpawnAbove * 46f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster1500, 1500, Math.FloorToInt(percentageOfSpawnAbove * 24f), ref localHPLeft, waveStart);
            }
            if (localHPLeft > 15000f)
            {
                var percentageOfSpawnAbove = (localHPLeft - 15000f) * (1.0f / (50000f - 15000f));
                Add(ref Spawns, MonsterSpawner.Monster25, 25, Math.FloorToInt(percentageOfSpawnAbove * 20f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster100, 100, Math.FloorToInt(percentageOfSpawnAbove * 40f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster250, 250, Math.FloorToInt(percentageOfSpawnAbove * 50f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster1500, 1500, Math.FloorToInt(percentageOfSpawnAbove * 12f), ref localHPLeft, waveStart);
            }
            if (localHPLeft > 3000f)
            {
                var percentageOfSpawnAbove = (localHPLeft - 3000f) * (1.0f / (15000f - 3000f));
                Add(ref Spawns, MonsterSpawner.Monster25, 25, Math.FloorToInt(percentageOfSpawnAbove * 20f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster100, 100, Math.FloorToInt(percentageOfSpawnAbove * 40f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster250, 250, Math.FloorToInt(percentageOfSpawnAbove * 30f), ref localHPLeft, waveStart);
            }
            // Tracing 1,650 HP: the fraction is 650/2,000 = 0.325, giving 6 of the 25s (150 HP)
            // and 4 of the 100s (400 HP), which leaves 1,100.
            if (localHPLeft > 1000f)
            {
                var percentageOfSpawnAbove = (localHPLeft - 1000f) * (1.0f / (3000f - 1000f));
                Add(ref Spawns, MonsterSpawner.Monster25, 25, Math.FloorToInt(percentageOfSpawnAbove * 20f), ref localHPLeft, waveStart);
                Add(ref Spawns, MonsterSpawner.Monster100, 100, Math.FloorToInt(percentageOfSpawnAbove * 15f), ref localHPLeft, waveStart);
            }
            if (localHPLeft > 0f)
            {
                // Since 40·25 = 1,000, this spends all but under 25 HP of the remainder; 1,100
                // gives a fraction of 1.1 and 44 monsters, leaving 0.
                var percentageOfSpawnAbove = localHPLeft * (1.0f / (1000f));
                Add(ref Spawns, MonsterSpawner.Monster25, 25, Math.FloorToInt(percentageOfSpawnAbove * 40f), ref localHPLeft, waveStart);
            }
        }

        public void AddWave(NPCType type, GameTimeSpan start, float gameSeconds, int count)
        {
            // Passes the field by reference, so a list allocated in the static overload is stored
            // back into this struct.
            AddWave(ref Spawns, type, start, gameSeconds, count);
        }

        public static void AddWave(ref StructList<SpawnEntry> entries, NPCType type, GameTimeSpan start, float gameSeconds, int count)
        {
            // Zero or negative counts add nothing, so floored tier counts of 0 create no entries.
            if (count <= 0)
                return;
            if (!entries.IsAllocated)
                entries = new StructList<SpawnEntry>(3);

            var toAdd = new SpawnEntry(type, start, gameSeconds, count);

            // Merges only into an entry with the same type and window that has no spawned or
            // in-flight monsters. Otherwise a separate entry is appended, so progress already made
            // on an entry never absorbs new counts.
            for (int i = 0; i < entries.Count; i++)
            {
                ref var entry = ref entries.GetAt(i);
                if (entry.MonsterType != toAdd.MonsterType)
                    continue;
                if (entry.EndTime != toAdd.EndTime)
                    continue;
                if (entry.StartTime != toAdd.StartTime)
                    continue;
                if (entry.Spawned != 0)
                    continue;
                if (entry.SpawnsInFlight != 0)
                    continue;

                entry.Spawns += toAdd.Spawns;
                return;
            }

            entries.Add(toAdd);
        }

        public void RequeueMonster(NPCType typeToSpawn)
        {
            // Only the first entry of that type in list order is changed, and Spawned stays the
            // same, so the monster still counts as pending; without a match nothing changes.
            for (int i = 0; i < Spawns.Count; i++)
            {
                ref var spawn = ref Spawns.GetAt(i);
                if (spawn.MonsterType != typeToSpawn)
                    continue;

                spawn.SpawnsInFlight--;
                break;
            }
        }
        public void SpawnedMonster(NPCType typeToSpawn)
        {
            // Moves one monster from in flight to spawned on the first matching entry only.
            for (int i = 0; i < Spawns.Count; i++)
            {
                ref var spawn = ref Spawns.GetAt(i);
                if (spawn.MonsterType != typeToSpawn)
                    continue;

                spawn.SpawnsInFlight--;
                spawn.Spawned++;
                break;
            }
        }

        public void AddWave(SpawnEntry spawnEntry)
        {
            // Unlike the static overload, this matches on type and window regardless of progress,
            // adds all three counters, and neither skips zero counts nor allocates the list.
            for (int i = 0; i < Spawns.Count; i++)
            {
                ref var spawn = ref Spawns.GetAt(i);
                if (spawn.StartTime != spawnEntry.StartTime)
                    continue;
                if (spawn.EndTime != spawnEntry.EndTime)
                    continue;
                if (spawn.MonsterType != spawnEntry.MonsterType)
                    continue;

                spawn.Spawns += spawnEntry.Spawns;
                spawn.Spawned += spawnEntry.Spawned;
                spawn.SpawnsInFlight += spawnEntry.SpawnsInFlight;
                return;
            }

            Spawns.Add(spawnEntry);
        }

        private static void Add(ref StructList<SpawnEntry> spawns, NPCType type, int hp, int count, ref float localHPLeft, GameTimeSpan waveStart)
        {
            // Every tier entry is a one-hour window starting at waveStart.
            AddWave(ref spawns, type, waveStart, 3600, count);
            // The budget is reduced by the nominal HP passed in, not by the type's configured
            // health; a count of 0 subtracts nothing.
            localHPLeft -= hp * count;
        }
    }
}
