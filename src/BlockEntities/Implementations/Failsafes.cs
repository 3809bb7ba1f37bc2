/*
 * Tracks placed blocks whose item type carries a "failsafe" behaviour and keeps a count of each
 * type per colony. That count is turned into sanctified point capacity and threat for the owning
 * colony group. Both block changes and chunk loads create a FailsafeInstance, add it to the
 * chunk's entity set and to Positions, raise the colony's count, then invalidate the group caches;
 * removing a block reverses these steps. The nested Callbacks class reads StoragePerColonyGroup
 * whenever the game recalculates capacity or threat. It also opens a status menu on right-click,
 * and that menu's trigger button calls TriggerFailsafe. TriggerFailsafe spends every stored point
 * as damage on nearby monsters heading for the group and carries a fraction of that damage into
 * the next wave's HP reduction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Math = System.Math;

using Welremex;
using Welremex.Collections;
using ModLoaderInterfaces;
using Monsters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetworkUI;
using NetworkUI.Items;
using Shared;

using BlockEntities.Helpers;
using NPC;
using UnityEngine;
using Color = UnityEngine.Color;
using Vector3Int = Welremex.Vector3Int;

namespace BlockEntities.Implementations
{
    /// <summary>
    /// Auto-loaded block entity manager; Callbacks fetches this single instance lazily through
    /// TryGetAutoLoadedInstance.
    /// </summary>
    [BlockEntityAutoLoader]
    public class Failsafes : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        public Failsafes()
        {
            StoragePerColonyGroup = new Dictionary<ColonyID, FailsafeOutpostData>(10);
            Positions = new InstanceTracker<FailsafeInstance>(7);
            
            // Load all types
            Types = ItemTypes._TypeByUShort.Select(pair =>
            {
                // The bool result is discarded; the Where below drops types without the behaviour,
                // so it depends on behaviour being left null for them.
                pair.Value.HasBehaviour("failsafe", out JObject behaviour);
                
                // Keeps the type next to its behaviour so the filter and projection can read both;
                // a missing "points" or "threat" key becomes 0.
                return (type: pair.Value, behaviour);
            }).Where(pair => pair.behaviour != null).Select(pair => new FailsafeType
            {
                PointStorage = pair.behaviour.GetAsOrDefault("points", 0),
                Threat = pair.behaviour.GetAsOrDefault("threat", 0),
                Type = pair.type
            }).ToArray();
        }

        /// <summary>
        /// Built once in the constructor from every registered item type; both IsFailsafe overloads
        /// scan it linearly and return the first match.
        /// </summary>
        public FailsafeType[] Types { get; }
        /// <summary>
        /// The item types this manager registers for, so block changes and loads of exactly these
        /// types reach the callbacks below.
        /// </summary>
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types.Select(box => box.Type);
        public InstanceTracker<FailsafeInstance> Positions { get; }
        public Dictionary<ColonyID, FailsafeOutpostData> StoragePerColonyGroup { get; }
        /// <summary>
        /// Compares by ItemType equality; on a miss, result is default (null Type, zero points and
        /// threat) and false is returned.
        /// </summary>
        public bool IsFailsafe(ItemTypes.ItemType type, out FailsafeType result)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (!(Types[i].Type == type)) continue;

                result = Types[i];
                return true;
            }

            result = default;
            return false;
        }
        /// <summary>
        /// Same lookup by numeric item index, used on the load path where only the stored ushort
        /// type is available.
        /// </summary>
        public bool IsFailsafe(ushort type, out FailsafeType result)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type.ItemIndex != type) continue;

                result = Types[i];
                return true;
            }

            result = default;
            return false;
        }
        
        /// <summary>
        /// Counts are kept per colony ID, not per position, with one (type, count) pair per
        /// failsafe item type; placing two of type A and one of type B gives [(A,2),(B,1)].
        /// </summary>
        private void AddFailsafe(ColonyID ID, Vector3Int position, FailsafeType type)
        {
            // Colonies are on shared data
            if (StoragePerColonyGroup.TryGetValue(ID, out var data))
            {
                // FailsafeOutpostData is a struct, so data is a copy and must be written back into
                // the dictionary after it is changed.
                bool found = false;
                for (int i = 0; i < data.Failsafes.Count; i++)
                {
                    // Taking a ref makes the increment change the list's stored pair instead of a
                    // local copy.
                    ref var pair = ref data.Failsafes.GetAt(i);
                    if (pair.Item1.Type != type.Type) continue;

                    pair.Item2++;
                    found = true;
                    break;
                }

                if (!found)
                {
                    data.Failsafes.Add((type, 1));
                }
                
                // Restore new version
                StoragePerColonyGroup[ID] = data;
            }
            else
            {
                // This is the first failsafe for the colony, so its list starts with a single pair
                // whose count is 1.
                StructList<(FailsafeType, int)> failsafes = new StructList<(FailsafeType, int)>(2);
                failsafes.Add((type, 1));
                
                StoragePerColonyGroup[ID] = new FailsafeOutpostData
                {
                    Failsafes = failsafes
                };
            }
        }
        /// <summary>
        /// Decrements the matching pair, drops it at zero, and removes the colony key once its list
        /// is empty, so the dictionary only holds colonies with at least one failsafe; an unknown
        /// colony or type changes nothing.
        /// </summary>
        private void RemoveFailsafe(ColonyID ID, Vector3Int position, FailsafeType type)
        {
            if (StoragePerColonyGroup.TryGetValue(ID, out var data))
            {
                for (int i = 0; i < data.Failsafes.Count; i++)
                {
                    ref var pair = ref data.Failsafes.GetAt(i);
                    if (pair.Item1.Type != type.Type) continue;

                    pair.Item2--;
                    if (pair.Item2 == 0)
                    {
                        // Removing inside the loop is fine because the loop breaks right after.
                        data.Failsafes.RemoveAt(i);
                    }
                    break;
                }

                if (data.Failsafes.Count == 0)
                {
                    StoragePerColonyGroup.Remove(ID);
                    return;
                }
                
                // Restore new version
                StoragePerColonyGroup[ID] = data;
            }
        }
        
        /// <summary>
        /// The old type is handled first, so replacing one failsafe with another removes the old
        /// count before adding the new one. Removal only happens for positions actually tracked,
        /// and the colony is taken from the stored instance, not from whoever made the change.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Remove from previous type
            if (IsFailsafe(typeOld, out var old))
            {
                // Stops failsafe from working
                if (Positions.TryRemove(blockPosition, out FailsafeInstance removed))
                {
                    // The chunk may have no entity set, hence the null-conditional.
                    chunk.GetEntities()?.Remove(blockPosition);
                    Colony colony = removed.OwnerColony;
                    
                    RemoveFailsafe(colony.ColonyID, blockPosition, old);
                    OnUpdateGroup(colony.ColonyGroup);
                }
            }
            
            if (IsFailsafe(typeNew, out var current))
            {
                // Grab colony
                Colony colony = null;
                {
                    // Only player and colony origins yield a colony; any other origin leaves it
                    // null and the block gets no instance or count.
                    switch (requestOrigin.Type)
                    {
                        case BlockChangeRequestOrigin.EType.Player:
                            colony = requestOrigin.AsPlayer.ActiveColony;
                            break;
                        case BlockChangeRequestOrigin.EType.Colony:
                            colony = requestOrigin.AsColony;
                            break;
                    }
                }
                if (colony == null) return;
                
                FailsafeInstance instance = new FailsafeInstance(colony);
                // Add fails when an entity already sits at this position; nothing is tracked then,
                // so the counts cannot be raised twice for one block.
                if (chunk.GetOrAllocateEntities().Add(blockPosition, instance))
                {
                    Positions.TryAdd(blockPosition, instance);
                
                    AddFailsafe(colony.ColonyID, blockPosition, current);
                    OnUpdateGroup(colony.ColonyGroup);
                }
            }
        }
        
        // Mark colony groups
        private void OnUpdateGroup(ColonyGroup group)
        {
            // We have to tell game that the sanctified point values have changed
            group.InvalidateSanctifiedPointsCapacityCache();
            
            // Failsafes add threat values
            group.ResetThreatLevelCaches();
            // Pushes the refreshed threat values to the group's active owners; the load path below
            // only invalidates caches and sends nothing.
            group.SendThreatLevelsToActiveOwners();
        }
        
        // We also load during this, because we have an empty (but created) chunk entity :/
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            // No saved bytes means there is no owner to restore.
            if(reader == null) return;

            FailsafeType failsafeType;
            if(!IsFailsafe(type, out failsafeType)) return;
            
            // Reads the colony ID written by SerializeToBytes; an unknown colony ID makes the
            // block load with no instance or count.
            Colony colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
            if (colony == null) return;
            
            FailsafeInstance instance = new FailsafeInstance(colony);
            if (chunk.GetOrAllocateEntities().Add(blockPosition, instance))
            {
                Positions.TryAdd(blockPosition, instance);
                
                AddFailsafe(colony.ColonyID, blockPosition, failsafeType);
                
                // These doesn't automatically mark groups, so we do it here
                if (failsafeType.PointStorage != 0) colony.ColonyGroup.InvalidateSanctifiedPointsCapacityCache();
                // Only the caches this type actually affects are invalidated, and nothing is sent
                // to players while loading.
                if (failsafeType.Threat != 0) colony.ColonyGroup.ResetThreatLevelCaches();
            }
        }
        
        /// <summary>
        /// Per-block entity that remembers its owning colony, keeps its chunk loaded and saves the
        /// owner's ID.
        /// </summary>
        public class FailsafeInstance : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntitySerializable
        {
            public Colony OwnerColony;
            
            public FailsafeInstance(Colony colony)
            {
                OwnerColony = colony;
            }
            
            /// <summary>
            /// Returns the same keep-loaded answer for every failsafe, whatever its position.
            /// </summary>
            public EKeepChunkLoadedResult OnKeepChunkLoaded(Welremex.Vector3Int blockPosition) => EKeepChunkLoadedResult.YesLong;
            
            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Welremex.Vector3Byte blockPosition, Welremex.ByteBuilder builder)
            {
                // Writes only the colony ID, which is exactly what OnLoadedWithDataPosition reads
                // back; LoadChunkOnStartup makes the chunk load at start so that path rebuilds the
                // counts.
                builder.WriteVariable(OwnerColony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }

        public struct FailsafeOutpostData
        {
            /// <summary>
            /// At most one pair per item type, because AddFailsafe merges into an existing pair
            /// before appending.
            /// </summary>
            public StructList<(FailsafeType, int)> Failsafes;
        }

        /// <summary>
        /// PointStorage and Threat are per-block amounts, multiplied by the pair count in
        /// Callbacks.
        /// </summary>
        public struct FailsafeType
        {
            public ItemTypes.ItemType Type;
            public int PointStorage;
            public int Threat;
        }

        // Monster failsafe constants
        public const int DAMAGE_PER_POINT = 33;
        /// <summary>
        /// Multiplies a unit direction away from the failsafe, for both OnHit and OnRagdoll.
        /// </summary>
        public const float FAILSAFE_HIT_FORCE = 30;
        /// <summary>
        /// Caps the hit sounds sent per trigger at 25.
        /// </summary>
        public const int SEND_AUDIO_FIRST_X = 25;
        public const string MONSTER_HIT_AUDIO = "fleshHit";
        /// <summary>
        /// Share of the total damage that is carried into the next wave as HP reduction.
        /// </summary>
        public const float FRACTION_NEXT_WAVE = 0.3f;
        
        // Implements the gameplay aspect of it
        public static void TriggerFailsafe(ColonyGroup group, Vector3Int location, FailsafeInstance instance)
        {
            // No points, no failsafe
            if (group.SanctifiedPoints <= 0) return;

            // Cannot trigger if currently in spawn sequence
            for (int i = 0; i < group.Colonies.Count; i++)
            {
                // Any colony in the group with a nonzero NextHPReduction blocks the trigger; the
                // code below sets this value, so one trigger blocks the next until it returns to
                // 0.
                float next = group.Colonies.GetAt(i).MonsterSpawnData.NextHPReduction;
                if (next != 0) return;
            }
            
            // Monsters whose full health fits in the remaining damage are collected here and only
            // get OnRagdoll below; OnHit is called at most once, for the first monster that has
            // more health than what remains.
            List<IMonster> hitMonsters = new List<IMonster>();

            // Perfect damage, one hit kills, rest of it is reserved (aka wave reduction)
            float damageAvailable = group.SanctifiedPoints * DAMAGE_PER_POINT;
            // With 10 points, damageAvailable is 10 * 33 = 330, and currentAvailable is spent down
            // from there.
            float currentAvailable = damageAvailable;
            Vector3 aimLocation = location.Vector;
            // Doesn't really matter if there is audio spam *that* close
            int sendAudioFirst = SEND_AUDIO_FIRST_X;
            
            // Get all monsters by distance from origin (AoE)
            var monsterEnumerable = MonsterTracker.GetAllMonstersByChunk().OrderBy(pair => (pair.Key - location).SqrMagnitudeFloat).SelectMany(pair => pair.Value);
            // Chunks are sorted by squared distance from their key to the failsafe, so the nearest
            // chunks are handled first; monsters inside a chunk keep the tracker's order.
            foreach (IMonster m in monsterEnumerable)
            {
                // Monsters with no original goal, or one in another group, are skipped and take no
                // damage.
                Colony goal = m.OriginalGoal;

                // Only affects monsters going for the Outpost directly
                if(goal == null || goal.ColonyGroup != group) continue;

                float current = m.CurrentHealth;
                
                // IHitable only allow for one hit per call, we need to hit for more damage
                if (current < currentAvailable)
                {
                    // Trace with 330 available and healths 100, 150, 200: 100 and 150 are
                    // collected, leaving 80; the 200-health monster is then hit for 80 and the
                    // loop stops. A monster with health exactly equal to what remains takes the
                    // OnHit branch.
                    hitMonsters.Add(m);

                    // Cap on audio calls, since its generating audio calls per monster
                    if(sendAudioFirst-- > 0)
                        AudioManager.SendAudio(m.PositionToAimFor, MONSTER_HIT_AUDIO);

                    currentAvailable -= current;
                    continue;
                }
                
                // More damage than necessary, hit till dead (can never be exactly 0 here)
                m.OnHit(currentAvailable, (m.PositionToAimFor - aimLocation).normalized * FAILSAFE_HIT_FORCE, instance, ModLoader.OnHitData.EHitSourceType.Failsafe);
                // If the monsters run out before this point, the leftover damage is dropped, since
                // all points are reset below anyway.
                currentAvailable = 0;
                break;
            }
            
            // We have to let the monsters know about the ragdolling
            for (int i = 0; i < hitMonsters.Count; i++)
            {
                var iMonster = hitMonsters[i];
                // Each collected monster is pushed along its direction away from the failsafe,
                // scaled by FAILSAFE_HIT_FORCE.
                iMonster.OnRagdoll((iMonster.PositionToAimFor - aimLocation).normalized * FAILSAFE_HIT_FORCE);
            }

            // Every point is consumed whether or not any monster was hit.
            group.SetSanctifiedPoints(0);
            
            // Add to HP reduction so that next wave gets reduced
            float addHPReduce = FRACTION_NEXT_WAVE * damageAvailable;
            // Every colony in the group gets the same reduction; with 330 damage each one adds 0.3
            // * 330 = 99.
            for (int i = 0; i < group.Colonies.Count; i++)
            {
                Colony c = group.Colonies.GetAt(i);
                c.MonsterSpawnData.NextHPReduction += addHPReduce;
            }
        }

        // Add the threat/point information for Outposts
        public class Callbacks : IOnRecalculateSanctifiedPointCapacity, IModCallbackConsumer, IOnRecalculateThreatLevel, IOnPlayerClicked, IOnPlayerPushedNetworkUIButton
        {
            /// <summary>
            /// Resolved on first use and then reused by every callback.
            /// </summary>
            private Failsafes tracker;

            // Trying to open failsafe menu
            public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
            {
                // Only right-clicks whose consumed type is Reserved can open the menu.
                if (click.ClickType != PlayerClickedData.EClickType.Right || 
                    click.ConsumedType != PlayerClickedData.EConsumedType.Reserved) return;
                switch (click.HitType)
                {
                    // Blocks only, and they need to be loaded
                    case PlayerClickedData.EHitType.Missed:
                    case PlayerClickedData.EHitType.NPC:
                    // Misses, NPCs and controlled meshes end here; any other hit type is treated
                    // as a block hit.
                    case PlayerClickedData.EHitType.ControlledMesh: return;

                    default:
                        // Only once; null checking is redundant otherwise
                        if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker)) break;

                        // The tracker is resolved above; if it cannot be found, the switch breaks
                        // before reaching this line.
                        var hit = click.GetVoxelHit();

                        // Check if it's a failsafe
                        ItemTypes.ItemType type = ItemTypes.GetType(hit.TypeHit);
                        // Checks the block type first, so the entity lookup only runs on failsafe
                        // blocks.
                        if(!tracker.IsFailsafe(type, out var failsafes)) break;
                        
                        // Safety check just in case it doesn't exist in dictionary (how though?)
                        if (!World.TryGetEntity(hit.BlockHit, out FailsafeInstance failsafeInstance)) break;
                        
                        // Make sure it's the player's failsafe
                        if (!failsafeInstance.OwnerColony.ColonyGroup.HasOwner(player)) break;
                        
                        // Send the UI
                        SendFailsafeUI(failsafeInstance.OwnerColony.ColonyGroup, player, hit.BlockHit);
                        // The menu opens only when a FailsafeInstance exists at the block and the
                        // player owns its colony group.
                        break;
                }
            }
            
            /// <summary>
            /// Builds the failsafe popup. The group ID and position put into LocalStorage come back
            /// as data.Storage in OnPlayerPushedNetworkUIButton when the trigger is pressed.
            /// </summary>
            public static void SendFailsafeUI(ColonyGroup group, Players.Player player, Vector3Int failsafePosition)
            {
                string GetString(long number)
                {
                    // Integer division truncates: 12,345,678 shows as "12M", 50,000 as "50K", and
                    // 10,000 as "10000", since the K test is strict.
                    if(number >= 10_000_000) return $"{number / 1_000_000}M";
                    if (number > 10_000) return $"{number / 1_000}K";
                    return number.ToString();
                }
                
                // Don't style it
                NetworkMenu menu = new NetworkMenu();
                // Identifies the popup; the button handler matches on the button identifier
                // instead.
                menu.Identifier = "failsafe";
                void AddLabel(string str) => menu.Items.Add(new Label(str));
                
                menu.Width = 480;
                menu.Height = 270;
                menu.LocalStorage["header"] = "failsafe.header";

                // The group ID and position are read back by the button handler to find the group
                // and block again.
                menu.LocalStorage["colonygroupID"] = group.ColonyGroupID.Value;
                menu.LocalStorage["position"] = new JArray(){ failsafePosition.x, failsafePosition.y, failsafePosition.z };

                int points = group.SanctifiedPoints;
                int cap = group.SanctifiedPointsCap;
                int damagePerPoint = DAMAGE_PER_POINT;
                
                float waveThreat = group.GetTotalMonsterThreat();
                float difficulty = group.DifficultySetting.GetSetting().MonsterScaling;
                // Expected wave HP from the group's monster threat, scaled by difficulty and
                // truncated to whole HP.
                var wavePotential = (long) (ColonyMonsterData.CalculateWaveHP(waveThreat) * difficulty);


                // Set to the first nonzero reduction among the colonies; null means no reduction
                // is pending, so the trigger is available.
                float? nextWaveReduction = null;
                for (int i = 0; i < group.Colonies.Count; i++)
                {
                    float next = group.Colonies.GetAt(i).MonsterSpawnData.NextHPReduction;
                    if (next != 0)
                    {
                        nextWaveReduction = next;
                        break;
                    }
                }
                long waveReduction = (long) (nextWaveReduction.GetValueOrDefault());

                // Cast to long before multiplying so that large point totals cannot overflow int.
                long damage = (long) points * damagePerPoint;

                // Currently active
                if (nextWaveReduction != null)
                {
                    AddLabel(Localization.GetSentence(player.LastKnownLocale, "failsafe.statusactive"));
                    // Shows the pending reduction as a fraction of the expected wave HP.
                    AddLabel(string.Format(Localization.GetSentence(player.LastKnownLocale, "failsafe.wavereduced"), waveReduction / (float)wavePotential));
                    AddLabel(Localization.GetSentence(player.LastKnownLocale, "failsafe.nextavailable"));
                    AddLabel("");
                    AddLabel(string.Format(Localization.GetSentence(player.LastKnownLocale, "failsafe.wave"), $"{waveThreat:0.#}", GetString(wavePotential)));
                }
                else
                {
                    AddLabel(Localization.GetSentence(player.LastKnownLocale, "failsafe.statusavailable"));
                    AddLabel(string.Format(Localization.GetSentence(player.LastKnownLocale, "failsafe.current"), points, cap));
                    AddLabel(string.Format(Localization.GetSentence(player.LastKnownLocale, "failsafe.damage"), GetString(damage)));
                    // Projected fraction: 330 damage * 0.3 = 99, which against a wave potential of
                    // 990 gives 0.1.
                    AddLabel(string.Format(Localization.GetSentence(player.LastKnownLocale, "failsafe.futurewave"), (float) (damage * FRACTION_NEXT_WAVE) / wavePotential));
                    AddLabel("");
                    AddLabel(string.Format(Localization.GetSentence(player.LastKnownLocale, "failsafe.wave"), $"{waveThreat:0.#}", GetString(wavePotential)));
                    // The trigger button is enabled only when the group has points, and clicking
                    // it closes the popup.
                    menu.Items.Add(new ButtonCallback("failsafe.trigger", new LabelData("failsafe.trigger", ELabelAlignment.Default, 16, LabelData.ELocalizationType.ForceLocalized), -1, 30, ButtonCallback.EOnClickActions.ClosePopup, null, 0f, 0f, points > 0));
                }
                NetworkMenuManager.SendServerPopup(player, menu);
            }

            /// <summary>
            /// Nothing from the menu is reused directly: position, group ownership and the entity
            /// at the position are all looked up again before triggering.
            /// </summary>
            public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
            {
                // Not our button
                if(data.ButtonIdentifier != "failsafe.trigger") return;
                Players.Player player = data.Player;

                // Sent fine, but if an attacker sends weird stuff it'll just assume not found and it'll break out early anyway
                var posArray = Welremex.JSONHelper.ToObject<int[]>(data.Storage["position"]);
                // A missing or too-short position array ends the handler.
                if (posArray == null || posArray.Length < 3) return;
                Vector3Int blockPosition = new Vector3Int(posArray[0], posArray[1], posArray[2]);
                ColonyGroupID id = new ColonyGroupID(data.Storage.Value<int>("colonygroupID"));
                
                ColonyGroup group = ServerManager.ColonyTracker.Get(id);
                // Only owners of the stored group can trigger its failsafe.
                if(group == null || !group.HasOwner(player)) return;
                
                // Can check if it's loaded here, since it's a network thing
                // It kinda is? You can't possibly open one while not loaded
                if (!World.TryGetEntity(blockPosition, out FailsafeInstance instance)) return;
                // TriggerFailsafe still applies its own points and pending-wave checks.
                Failsafes.TriggerFailsafe(group, blockPosition, instance);
            }
            
            /// <summary>
            /// Adds count * PointStorage for each failsafe pair of each colony in the group; three
            /// blocks with PointStorage 20 add 60 to the capacity.
            /// </summary>
            [ModLoader.ModCallbackAttribute("add_failsafe")]
            public void OnRecalculateSanctifiedPointCapacity(ColonyGroup.SanctifiedPointCapacityData capacityData)
            {
                // Only once; null checking is redundant otherwise
                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker)) return;

                var colonies = capacityData.Group.Colonies;
                for (int u = 0; u < colonies.Count; u++)
                {
                    Colony colony = colonies.GetAt(u);
                    if (tracker.StoragePerColonyGroup.TryGetValue(colony.ColonyID, out var outpostFailsafes))
                    {
                        for (int i = 0; i < outpostFailsafes.Failsafes.Count; i++)
                        {
                            ref var pair = ref outpostFailsafes.Failsafes.GetAt(i);
                            capacityData.Capacity += pair.Item2 * pair.Item1.PointStorage;
                        }
                    }
                }
            }

            /// <summary>
            /// Adds count * Threat to the threat of the colony that owns the failsafes, not to the
            /// group as a whole.
            /// </summary>
            [ModLoader.ModCallbackAttribute("add_failsafe")]
            public void OnRecalculateThreatLevel(ColonyGroup group)
            {
                // Only once; null checking is redundant otherwise
                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker)) return;

                var colonies = group.Colonies;
                for (int u = 0; u < colonies.Count; u++)
                {
                    Colony colony = colonies.GetAt(u);
                    if (tracker.StoragePerColonyGroup.TryGetValue(colony.ColonyID, out var outpostFailsafes))
                    {
                        for (int i = 0; i < outpostFailsafes.Failsafes.Count; i++)
                        {
                            ref var pair = ref outpostFailsafes.Failsafes.GetAt(i);
                            colony.ColonyThreat.AddThreatLevel(pair.Item2 * pair.Item1.Threat, 0f);
                        }
                    }
                }
            }
        }
    }
}
