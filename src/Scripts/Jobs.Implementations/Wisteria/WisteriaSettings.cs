/*
 * Configures the wisteria farmer job and runs each NPC visit through the instance's TargetState:
 * Default, then Searching, then Found, then back to Default. A Default visit queues the instance's
 * reusable TreeFinderJob and moves to Searching. The following visit reads its result and marks
 * the tree as Found, or idles if there is none. At a Found tree the block is swapped for its
 * replacement type and a drop is rolled and added to the NPC's inventory. The target is then
 * cleared so that every harvest starts a new search. Tree data comes from the wisteriatree
 * landmark registration, which also supplies the landmark type the search uses.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using AI;
using Jobs;
using BlockEntities;
using Managers.WebInterface.DataRequesters;
using NetworkUI.Items;
using Welremex;
using Shared;
using UnityEngine;

namespace Jobs.Implementations.Wisteria {
    [WebInterfaceData.Requests(typeof(ItemTypes.ItemType), "itemtypes")]
    public class WisteriaSettings : BlockJobSettingsSpawnableDefault<WisteriaFarmerInstance> {
        public static int RoughMaxRange = 40;
        public LandmarkType WisteriaLandmark;
        public Dictionary<ItemTypes.ItemType, Vector3> Directions;
        public Dictionary<ItemTypes.ItemType, BlockEntities.Implementations.WisteriaTreeRegistration.TreeSetting> TreeSettings;

        public WisteriaSettings() {
            // If the landmark type is missing, TreeSettings is left empty and WisteriaLandmark
            // keeps its default, so no tree can pass the later TreeSettings lookup.
            if (!ServerManager.PathingManager.LandmarkManager.TryGetLandmarkType("wisteriatree", out BlockEntities.Implementations.WisteriaTreeRegistration.WisteriaTreeLandmarkSettings landmarkSettings)) {
                Log.WriteWarning("WisteriaFarmer couldn't find wisteriatree landmarktype");
                TreeSettings = new Dictionary<ItemTypes.ItemType, BlockEntities.Implementations.WisteriaTreeRegistration.TreeSetting>();
            } else {
                WisteriaLandmark = landmarkSettings.Registration.TreeLandmarkType;
                TreeSettings = landmarkSettings.Registration.TreeSettings;
            }
            BlockTypes = ItemTypes._TypeByUShort
                .Values
                .Where(type => type.HasBehaviour("wisteriafarmer") || (type.ParentItemType?.HasBehaviour("wisteriafarmer") ?? false))
                .ToArray();
            // Each rotatable variant gets the facing vector whose rotated name matches its own, or
            // the zero vector when none match.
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
            NPCType = NPC.NPCType.GetByKeyNameOrDefault("welremex.wisteriafarmer");
        }

        public override JobLocation GetJobLocation(BlockJobInstance instance) {
            if (instance is not WisteriaFarmerInstance harvestSettings) {
                return new JobLocation {
                    Location = instance.Position,
                    AllowStandingAtOffset = true
                };
            }
            if (harvestSettings.TargetState == ETarget.Found) {
                return new JobLocation {
                    Location = harvestSettings.Target.StandPosition,
                    AllowStandingAtOffset = false
                };
            }
            return new JobLocation {
                Location = harvestSettings.Position,
                AllowStandingAtOffset = true // Gives more spots to stand therefore more options to pathfind
            };
        }

        public override void OnNPCAtJob(BlockJobInstance blockJobInstance, ref NPC.NPCBase.NPCState state) {
            if (blockJobInstance is not WisteriaFarmerInstance farmerInstance) {
                // Maybe the block for a job was broken. (block IDs differ so job is useless)
                state.SetCooldown(8, 12);
                return;
            }
            // Searching means a finder was queued on an earlier visit. If it found nothing, the
            // state returns to Default and the NPC idles for 8 to 12 seconds, facing the job
            // block's direction.
            if (farmerInstance.TargetState == ETarget.Searching) {
                // Tree search was complete
                var treeResults = farmerInstance.TargetFinder.GetResults();
                state.JobIsDone = true;
                if (treeResults != null) {
                    farmerInstance.Target = treeResults.Value;
                    farmerInstance.TargetState = ETarget.Found;
                    state.SetCooldown(0.1, 0.3);
                } else {
                    farmerInstance.TargetState = ETarget.Default;
                    var timeSpent = Welremex.Random.NextFloat(8, 12);
                    state.SetCooldown(timeSpent);
                    farmerInstance.Owner.Statistics.RecordNPCIdleTime(NPCType, timeSpent);
                    // Look in job direction
                    if (Directions.TryGetValue(farmerInstance.BlockType, out var vector)) {
                        farmerInstance.NPC.LookAt(farmerInstance.NPC.Position.Vector + vector);
                    }
                }
                return;
            }
            if (farmerInstance.TargetState is ETarget.Default) {
                // No tree found jet
                StartSearchingNearbyTree(farmerInstance);
                state.SetCooldown(0.1, 0.4);
                return;
            }
            state.JobIsDone = true;
            // Don't work from a ladder or non wisteria! Would be funny tho...
            if (farmerInstance.NPC.Position != farmerInstance.Target.StandPosition) {
                farmerInstance.Target = default;
                farmerInstance.TargetState = ETarget.Default;
                state.SetCooldown(3, 4);
                return;
            }
            // Check the tree at the target
            var targetPos = farmerInstance.Target.BlockPosition;
            // If the block type cannot be read, the target is kept and the NPC waits 8 to 12
            // seconds.
            if (!World.TryGetTypeAt(targetPos, out ItemTypes.ItemType type)) {
                state.SetCooldown(8, 12);
                return;
            }
            // A block type without tree settings is no longer a harvestable tree, so the state is
            // reset.
            if (!TreeSettings.TryGetValue(type, out var treeSetting)) {
                farmerInstance.Target = default;
                farmerInstance.TargetState = ETarget.Default;
                state.SetCooldown(0.8, 1.2);
                return;
            }
            // Change to replacement type and roll for drops
            var successType = ServerManager.TryChangeBlock(
                targetPos,
                treeSetting.ReplacementType,
                farmerInstance.Owner,
                ESetBlockFlags.DefaultAudio
            );
            // Image timespent needed or else its 0s visualizing almost no time passing
            var harvestTime = Welremex.Random.NextFloat(treeSetting.HarvestTimeMin, treeSetting.HarvestTimeMax);
            // Give the harvested content to the NPC if the transit was successful
            var harvested = treeSetting.DropType.RollResult();
            if (successType != EServerChangeBlockResult.Success) {
                harvested = default;
            }
            var wasEmpty = farmerInstance.NPC.Inventory.IsEmpty;
            if (harvested.Amount > 0) {
                state.SetIndicator(IndicatorState.NewItemIndicator(harvestTime, harvested.Type), true);
                farmerInstance.NPC.Inventory.Add(harvested);
                // ShouldTakeItems is raised only when the inventory already held something before
                // this harvest. Example: the first harvest into an empty inventory keeps working,
                // and the second one sends the NPC to the stockpile.
                if (!wasEmpty) {
                    farmerInstance.ShouldTakeItems = true;
                }
            } else {
                // With nothing harvested, the harvest time becomes a plain cooldown; otherwise the
                // indicator carries that time.
                state.SetCooldown(harvestTime);
            }
            var position = farmerInstance.Target.BlockPosition;
            // Look at the tree
            if (position.x != farmerInstance.Target.StandPosition.x || position.z != farmerInstance.Target.StandPosition.z) {
                farmerInstance.NPC.LookAt(position.Vector);
            }
            // Search for more work this time
            farmerInstance.Target = default;
            farmerInstance.TargetState = ETarget.Default;
        }

        private void StartSearchingNearbyTree(WisteriaFarmerInstance farmerInstance) {
            farmerInstance.Target = default;
            // Searching is set before the finder is queued, so the next OnNPCAtJob reads its
            // result instead of starting a second search.
            farmerInstance.TargetState = ETarget.Searching;
            farmerInstance.TargetFinder.Setup(farmerInstance, this);
            ServerManager.PathingManager.QueueAction(farmerInstance.TargetFinder);
        }

        public override void OnNPCAtStockpile(BlockJobInstance blockJobInstance, ref NPC.NPCBase.NPCState state) {
            // The take-items flag is cleared before the inventory is dumped into the owner's
            // stockpile, so the NPC goes back to harvesting.
            blockJobInstance.ShouldTakeItems = false;
            state.Inventory.Dump(blockJobInstance.Owner);
            state.SetCooldown(0.2, 0.4);
            state.JobIsDone = true;
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(WisteriaFarmerInstance farmerInstance, ENPCJobPathingProblemDescription problem) {
            // A path failure toward a Found tree clears it and asks for a quick retry elsewhere;
            // any other failure shows the path error.
            if (farmerInstance.TargetState == ETarget.Found) {
                // Target is obviously occupied or non existent, but not away anymore
                farmerInstance.Target = default;
                farmerInstance.TargetState = ETarget.Default;
                return ENPCJobPathingProblemResult.QuickRetryNewLocation;
            }
            return ENPCJobPathingProblemResult.ShowPathError;
        }
    }
}

#nullable restore
