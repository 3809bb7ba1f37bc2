/*
 * Configures the trap fixer job and drives each NPC visit as a small state machine over the
 * instance's TrapFinder, TargetState and Target. A visit with no target queues a TrapFinderJob on
 * the pathing manager and stores it on the instance. The next visit reads its result and either
 * records the found trap or idles. Once a target is Found, GetJobLocation sends the NPC to the
 * exact stand position. There the trap is reloaded from stockpile ammo, and its block is changed
 * to the partial or loaded type. TrapFilter prunes landmark candidates during the search, keeping
 * only the colony's own traps that need reloading and can actually get ammo.
 */
using System.Collections.Generic;
using System.Linq;
using AI;
using BlockEntities.Implementations.Traps;
using Managers.WebInterface.DataRequesters;
using NetworkUI.Items;
using Welremex;
using Welremex.Collections.Native;
using Shared;
using Unity.Mathematics;
using UnityEngine;

namespace Jobs.Implementations {
    [WebInterfaceData.Requests(typeof(ItemTypes.ItemType), "itemtypes")]
    [ModLoader.ModManager]
    public class TrapFixerJobSettings : BlockJobSettingsSpawnableDefault<TrapFixerInstance> {
        public static int RoughMaxRange = 40;
        public static string OnCraftedAudio = "trapfix";
        public LandmarkType TrapLandmark;
        public TrapFilter Filter;
        public Dictionary<ItemTypes.ItemType, Vector3> Directions;

        public TrapFixerJobSettings() {
            // Looks up the "trap" landmark type; if it is missing, only a warning is logged and
            // TrapLandmark keeps its default.
            Filter = new TrapFilter();
            if (!ServerManager.PathingManager.LandmarkManager.TryGetLandmarkType("trap", out TrapLandmark)) {
                Log.WriteWarning("Trap fixer can't find trap LandmarkType");
            }
            // Collects every item type that has the trapfixer behaviour, either itself or through
            // its parent type; these become the job's block types.
            BlockTypes = ItemTypes._TypeByUShort
                .Values
                .Where(type => type.HasBehaviour("trapfixer") || (type.ParentItemType?.HasBehaviour("trapfixer") ?? false))
                .ToArray();
            // Maps each rotatable variant to a facing vector by comparing its name with the
            // parent's rotated names. Example: a variant named as the parent's RotatedZMinus maps
            // to (0,0,-1), and a variant that matches none of them maps to the zero vector.
            Directions = BlockTypes
                .Where(type => type.ParentItemType?.IsRotatable ?? false)
                .ToDictionary(type => type, type => {
                    var parent = type.ParentItemType;
                    if (parent.RotatedXPlus == type.Name) {
                        return new Vector3(1, 0, 0);
                    }
                    if (parent.RotatedXMinus == type.Name) {
                        return new Vector3(-1, 0, 0);
                    }
                    if (parent.RotatedZPlus == type.Name) {
                        return new Vector3(0, 0, 1);
                    }
                    if (parent.RotatedZMinus == type.Name) {
                        return new Vector3(0, 0, -1);
                    }
                    return new Vector3();
                });
            NPCType = NPC.NPCType.GetByKeyNameOrDefault("welremex.trapfixer");
        }

        public override JobLocation GetJobLocation(BlockJobInstance instance) {
            // An instance of another type gets its own position with offsets allowed. A Found
            // target pins the NPC to the exact stand position. Otherwise the NPC stands at the job
            // block without an offset.
            if (instance is not TrapFixerInstance trapInstance) {
                return new JobLocation {
                    Location = instance.Position,
                    AllowStandingAtOffset = true
                };
            }
            if (trapInstance.TargetState == TrapFixerInstance.ETargetState.Found) {
                return new JobLocation {
                    Location = trapInstance.Target.StandPosition,
                    AllowStandingAtOffset = false
                };
            }
            return new JobLocation {
                Location = trapInstance.Position,
                AllowStandingAtOffset = false
            };
        }

        public override void OnNPCAtJob(BlockJobInstance blockJobInstance, ref NPC.NPCBase.NPCState state) {
            if (blockJobInstance is not TrapFixerInstance trapFixerInstance) {
                // Maybe the block for a job was broken. (block IDs differ so job is useless)
                state.SetCooldown(8, 12);
                return;
            }
            // A non-null TrapFinder means a search was queued on an earlier visit. This check
            // comes before the state check, so a pending search is read here rather than started
            // twice while TargetState is still Default.
            if (trapFixerInstance.TrapFinder != null) {
                // Trap search was complete
                var trapResults = trapFixerInstance.TrapFinder.GetResults();
                state.JobIsDone = true;
                trapFixerInstance.TrapFinder = null;
                if (trapResults != null) {
                    trapFixerInstance.Target = trapResults.Value;
                    trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Found;
                    state.SetCooldown(0.1, 0.3);
                } else {
                    // No trap was found: the NPC idles for 8 to 12 seconds, this is recorded as
                    // idle time, and it faces the job block's direction if that block is
                    // rotatable.
                    var timeSpent = Welremex.Random.NextFloat(8, 12);
                    state.SetCooldown(timeSpent);
                    trapFixerInstance.Owner.Statistics.RecordNPCIdleTime(NPCType, timeSpent);
                    // Look in job direction
                    if (Directions.TryGetValue(trapFixerInstance.BlockType, out var vector)) {
                        trapFixerInstance.NPC.LookAt(trapFixerInstance.NPC.Position.Vector + vector);
                    }
                }
                return;
            }
            // Without a target, a search is queued and a short cooldown lets the next visit pick
            // up the finder's result.
            if (trapFixerInstance.TargetState is TrapFixerInstance.ETargetState.Default or TrapFixerInstance.ETargetState.NoneFound) {
                // No trap found jet
                StartSearchingNearbyTrap(trapFixerInstance);
                state.SetCooldown(0.3, 0.6);
                return;
            }
            state.JobIsDone = true;
            // Don't work from a ladder! Would be funny though...
            if (trapFixerInstance.NPC.Position != trapFixerInstance.Target.StandPosition) {
                trapFixerInstance.Target = default;
                trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
                state.SetCooldown(3, 4);
                return;
            }
            // Find the trap at the target
            var targetPos = trapFixerInstance.Target.TrapPosition;
            // If the chunk is not loaded, the target is kept and the NPC simply waits longer, so
            // it can retry the same trap later.
            if (!World.TryGetChunk(targetPos.ToChunk(), out var targetChunk)) {
                state.SetCooldown(8, 12);
                return;
            }
            // No trap entity at the target means the trap is gone, so the state is reset for a new
            // search.
            if (!targetChunk.TryGetEntities(out var entityChunk) || !entityChunk.TryGet(targetPos.ToChunkLocal(), out TrapEntity trapEntity)) {
                trapFixerInstance.Target = default;
                trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
                state.SetCooldown(0.8, 1.2);
                return;
            }
            if (!trapEntity.NeedsReloading) {
                state.JobIsDone = false; // It's safe to retry immediately, because the trap filter helps a lot
                StartSearchingNearbyTrap(trapFixerInstance);
                state.SetCooldown(0.05, 0.25);
                return;
            }
            // How much ammo can we reload
            var missingAmmo = trapEntity.Config.AmmoMax - trapEntity.CurrentAmmo;
            // Check ammo stock
            int takenAmmo;
            if (trapEntity.Config.AmmoType != 0) {
                takenAmmo = trapEntity.Owner.ColonyGroup.Stockpile.TakeUpTo(trapEntity.Config.AmmoType, missingAmmo, true);
            } else {
                // An ammo type of 0 needs no stock, so the whole missing amount counts as taken.
                takenAmmo = missingAmmo;
            }
            if (takenAmmo == 0) {
                state.JobIsDone = false; // It's safe to retry immediately, because the trap filter helps a lot
                StartSearchingNearbyTrap(trapFixerInstance);
                state.SetCooldown(0.05, 0.25);
                return;
            }
            // Play audio
            if (OnCraftedAudio != null) {
                AudioManager.SendAudio(targetPos.Vector, OnCraftedAudio);
            }
            // The taken ammo will be used by the trap (if not its just waste)
            trapEntity.Owner.Statistics.RecordConsumed(new InventoryItem(trapEntity.Config.AmmoType, takenAmmo));
            var isPartialReload = takenAmmo < missingAmmo;
            // Example: a trap holding 3 that takes 4 of 7 missing reloads in place without a block
            // change. A trap holding 0 that takes 4 has its block changed to the partial type
            // instead.
            if (isPartialReload && trapEntity.CurrentAmmo > 0) {
                // Instant reload because the block is already correct
                trapEntity.Reload(takenAmmo);
                trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default; // Put off again, to update the trap or search for more work
            } else {
                var newType = ItemTypes.GetType(isPartialReload ? trapEntity.Config.TrapPartialType : trapEntity.Config.TrapLoadedType);
                // Only Success reloads the trap. ChunkNotReady and CancelledByCallback reset the
                // state, and any other result leaves it Found, so the next visit tries the same
                // trap again.
                switch (ServerManager.TryChangeBlock(
                    targetPos,
                    null,
                    newType,
                    trapFixerInstance.NPC.Colony,
                    ESetBlockFlags.CheckAIChanges
                )) {
                    case EServerChangeBlockResult.Success:
                        trapEntity.Reload(takenAmmo);
                        trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default; // Put off again, to update the trap or search for more work
                        break;
                    case EServerChangeBlockResult.ChunkNotReady or EServerChangeBlockResult.CancelledByCallback:
                        trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
                        break;
                }
            }
            // The indicator lasts 8 to 12 seconds and shows the ammo type, in place of a separate
            // cooldown.
            var indicatorTime = Welremex.Random.NextFloat(8, 12);
            // Show indicator
            state.SetIndicator(IndicatorState.NewItemIndicator(indicatorTime, trapEntity.Config.AmmoType), true);
            // Look at the trap
            var position = trapFixerInstance.Target.TrapPosition;
            // The NPC turns toward the trap only when it is offset horizontally; a trap straight
            // above or below the stand position leaves the NPC's facing unchanged.
            if (position.x != trapFixerInstance.Target.StandPosition.x || position.z != trapFixerInstance.Target.StandPosition.z) {
                trapFixerInstance.NPC.LookAt(position.Vector);
            }
        }

        /// <summary>
        /// A new finder is created on every call, and storing it on the instance is what makes the
        /// next OnNPCAtJob read its result.
        /// </summary>
        private void StartSearchingNearbyTrap(TrapFixerInstance trapFixerInstance) {
            trapFixerInstance.Target = default;
            trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
            var pathAction = new TrapFixerInstance.TrapFinderJob();
            pathAction.Setup(trapFixerInstance, this);
            trapFixerInstance.TrapFinder = pathAction;
            ServerManager.PathingManager.QueueAction(pathAction);
        }

        public override void OnNPCAtStockpile(BlockJobInstance blockJobInstance, ref NPC.NPCBase.NPCState state) {
            // Everything the NPC carries is dumped into its owner's stockpile, and the visit ends
            // after a short cooldown.
            state.Inventory.Dump(blockJobInstance.Owner);
            state.SetCooldown(0.2, 0.4);
            state.JobIsDone = true;
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(TrapFixerInstance trapFixerInstance, ENPCJobPathingProblemDescription problem) {
            // A failed path to a Found target clears that target and asks for a quick retry
            // elsewhere. Any other pathing failure shows the path error.
            if (trapFixerInstance.TargetState == TrapFixerInstance.ETargetState.Found) {
                // Target is obviously occupied or non existent, but not away anymore
                trapFixerInstance.Target = default;
                trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
                return ENPCJobPathingProblemResult.QuickRetryNewLocation;
            }
            return ENPCJobPathingProblemResult.ShowPathError;
        }

        public class TrapFilter : ILandmarkFilter {
            /// <summary>
            /// The context must be a ColonyGroup and the chunk must have entities; otherwise every
            /// candidate is discarded and the search ends with nothing for this chunk.
            /// </summary>
            public void CheckLandmarks(int3 chunkPos, object context, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks) {
                // Show only traps that can be fixed
                if (context is not ColonyGroup colony || !World.TryGetChunk(chunkPos, out var chunk) || !chunk.TryGetEntities(out var entityChunk)) {
                    // Chunk has no entities or colony is gone, lets stop searching
                    plausibleLandmarks.Clear();
                    return;
                }
                // The loop walks backwards, so RemoveAt(i) only shifts entries that have already
                // been checked.
                for (var i = plausibleLandmarks.Count - 1; i >= 0; i--) {
                    ref var chunkBlock = ref plausibleLandmarks.GetValueAtIndex(ref i).Landmark.Location;
                    // An in-bounds location is looked up in this chunk's entities. An
                    // out-of-bounds location is converted to world coordinates and looked up in
                    // whichever chunk holds it.
                    if (chunkBlock.IsInBounds) {
                        // A trap is kept only if it needs reloading, belongs to the same colony
                        // group, and either uses no ammo or the stockpile holds at least one round
                        // of its ammo type.
                        if (entityChunk.TryGet(chunkBlock, out TrapEntity trapEntity)
                            && trapEntity.NeedsReloading 
                            && trapEntity.Owner.ColonyGroup == colony
                            && (trapEntity.Config.AmmoType == 0 || colony.Stockpile.AmountContained(trapEntity.Config.AmmoType) > 0)) {
                            continue; // Show trap->keep
                        }
                    } else {
                        var pos = ((Welremex.Vector3Int)chunkBlock.ToWorld(chunkPos));
                        if (World.TryGetChunk(pos.ToChunk(), out var otherChunk)
                            && otherChunk.TryGetEntities(out var otherEntity)
                            && otherEntity.TryGet(pos.ToChunkLocal(), out TrapEntity trapEntity)
                            && trapEntity.NeedsReloading 
                            && trapEntity.Owner.ColonyGroup == colony
                            && (trapEntity.Config.AmmoType == 0 || colony.Stockpile.AmountContained(trapEntity.Config.AmmoType) > 0)) {
                            continue;
                        }
                    }
                    // Block is invalid, don't show it
                    plausibleLandmarks.RemoveAt(i);
                }
            }
        }
    }
}
