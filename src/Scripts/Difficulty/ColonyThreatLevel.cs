using System;
using static ModLoader;
using ModLoaderInterfaces;
using Welremex;
using Difficulty;

namespace Difficulty
{
    /// <summary>
    /// Threat cache for one colony, moving NoData -&gt; Recalculating -&gt; Ready. Contributions
    /// are accepted only while Recalculating, and the public values are readable only when Ready.
    /// </summary>
    public struct ColonyThreatLevel
    {
        private enum EState : byte
        {
            NoData,
            Recalculating,
            Ready
        }

        private float threatLevel;
        private float threatWeight;
        
        private EState threatState;

        /// <summary>
        /// Null unless Ready, so reads during a recalculation or after a cache reset give null
        /// instead of a partial sum.
        /// </summary>
        public float? ThreatLevel => threatState == EState.Ready ? threatLevel : (float?)null;
        public float? ThreatWeight => threatState == EState.Ready ? threatWeight : (float?)null;
        
        // return is float instead of float? only because nullable types and unsafe types can't be used together
        // unsafe as in unchecked null, not as in c# insecure keyword
        public float InternalGetThreatLevel() => threatLevel;
        // return is float instead of float? only because nullable types and unsafe types can't be used together
        // unsafe as in unchecked null, not as in c# insecure keyword
        public float InternalGetThreatWeight() => threatWeight;
        public void InternalSetThreatWeight(float v) => threatWeight = v;
        
        
        /// contains no harmful side effects by itself
        public void PrepareRecalculate()
        {
            // Both fields are zeroed before contributions start, because AddThreatLevel only adds
            // to them.
            threatWeight = 0;
            threatLevel = 0;
            threatState = EState.Recalculating;
        }
        
        /// contains no harmful side effects by itself
        public void FinishRecalculate(float resultThreat)
        {
            // Overwrites the accumulated threat with the caller's result. The weight summed by
            // AddThreatLevel is kept as it is.
            threatLevel = resultThreat;
            threatState = EState.Ready;
        }

        /// Marks the cached threat data to be outdated, as in requiring a recalculation on the next colonyGroup threat access
        public void ResetThreatLevelCache()
        {
            threatState = EState.NoData;
        }

        /// Gets current threat level; triggers a recalculation if current threat data is outdated
        public float GetThreatLevel(ColonyGroup group)
        {
            // A NoData read starts a recalculation. A read while Recalculating throws, so a
            // recalculation callback must not call this on a colony of the group being
            // recalculated.
            switch (threatState)
            {
                case EState.NoData:
                    group.RecalculateThreat();
                    return threatLevel;
                case EState.Ready:
                    return threatLevel;
                case EState.Recalculating:
                default:
                    throw new InvalidOperationException("Can't access threat data at this time");
            }
        }

        /// Only use this inside of the <see cref="OnRecalculateThreatLevel"/> callback, triggered on <see cref="ColonyGroup"/>.<see cref="ColonyGroup.RecalculateThreat"/>(..)
        public void AddThreatLevel(float threat, float weight)
        {
            // Calls outside a recalculation are ignored after a warning, so nothing changes the
            // cached value between recalculations.
            if (threatState != EState.Recalculating)
            {
                Log.WriteWarning("Only use AddThreatLevel inside of the OnRecalculateThreatLevel callback, triggered on doing colonyGroup.RecalculateThreat(..)");
                return;
            }
            
            // Non-positive threat is dropped together with its weight. For example, a contribution
            // of 0 threat with weight 8 leaves both sums unchanged.
            if (threat <= 0)
                return;

            threatLevel += threat;
            threatWeight += weight;
        }

        
        
        private class Callbacks : IOnRecalculateThreatLevel, IModCallbackConsumer, IOnActiveColonyChanges
        {
            // send threat when changing active colony
            [ModLoader.ModCallback("sendthreat")]
            public void OnActiveColonyChanges(Players.Player player, Colony oldColony, Colony newColony)
            {
                // if new colony is null, player becomes inactive, thus that shouldn't send something either
                if (newColony == null)
                    return;

                // if the colony group has changed
                if (oldColony == null || oldColony.ColonyGroup != newColony.ColonyGroup)
                {
                    // send everyone their threat value, including the player
                    newColony.ColonyGroup.SendThreatLevelsToActiveOwners();
                }
            }
        
            // modifies threat based on follower count and researches
            [ModLoader.ModCallback("defaultThreat")]
            public void OnRecalculateThreatLevel(ColonyGroup group)
            {
                var difficultyOption = group.DifficultySetting.GetSetting();
            
                // calculates the main colony threat, can use method different from others
                var mainColony = group.MainColony;
                // Taken by ref because ColonyThreatLevel is a struct; a plain copy would take the
                // contributions and discard them.
                ref ColonyThreatLevel MainThreat = ref mainColony.ColonyThreat;

                // Followers up to NoThreatColonists add no threat. For example, 30 followers, 10
                // free and 0.5 per colonist give 20 * 0.5 = 10.
                float resultMainColonyThreat = Welremex.Math.Max(mainColony.FollowerCount - difficultyOption.NoThreatColonists, 0) 
                                               * difficultyOption.ThreatPerColonist;

                var researchables = ServerManager.ScienceManager.ThreatResearchables;
                var completedResearch = group.ScienceData.CompletedScience;
                for (int i = 0; i < researchables.Length; i++)
                {
                    // Completed threat research raises only the main colony's threat.
                    if (completedResearch.Contains(researchables[i].AssignedKey))
                        resultMainColonyThreat += researchables[i].ThreatIncrease.Value;
                }
                
                // Weight is the full follower count, including the colonists that add no threat.
                MainThreat.AddThreatLevel(resultMainColonyThreat, mainColony.FollowerCount);

                for (int i = 0; i < group.Colonies.Count; i++)
                {
                    ref Colony colony = ref group.Colonies.GetAt(i);
                    // Skipped so the main colony is not counted twice and gets no plain
                    // per-colonist threat.
                    if (colony.ColonyID == group.MainColonyID) //the owner colony's threat has already been calculated
                        continue;
                    // Other colonies get no free colonists and no research bonus: 20 followers at
                    // 0.5 give 10.
                    colony.ColonyThreat.AddThreatLevel(colony.FollowerCount * difficultyOption.ThreatPerColonist, colony.FollowerCount);
                }
            }
        }
        
        private class Callbacks2 : IOnRecalculateThreatLevel, IModCallbackConsumer
        {
            // zeroes the threat weight of colonies without followers
            [ModLoader.ModCallback("check_npc_count")]
            public void OnRecalculateThreatLevel(ColonyGroup group)
            {
                for (int i = 0; i < group.Colonies.Count; i++)
                {
                    ref Colony colony = ref group.Colonies.GetAt(i);
                    // Sets the field directly, without the Recalculating check, and overrides any
                    // weight summed before this callback runs.
                    if (colony.FollowerCount == 0)
                        colony.ColonyThreat.InternalSetThreatWeight(0);
                }
            }
        }
    }
}
