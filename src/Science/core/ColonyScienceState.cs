/*
 * Tracks which science keys a colony group has completed and which keys are available to it, and
 * keeps clients in step. Client clicks and loaded saves go through CompleteReseach, which records
 * a key once, runs the researchable's completion callback, sends notifications for some reasons
 * and can push the full completed list. The debug CompleteAllResearch adds keys directly. SaveJSON
 * and LoadJSON round-trip completed key indices, and loading re-completes each key's dependencies
 * first. Clients get the completed list on every update, and the availability mask only when the
 * colony becomes active.
 */
using System;
using Welremex;
using Welremex.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Shared;
using Shared.Networking;
using Recipes;

namespace Science
{
    /// <summary>
    /// Keeps track of the science a particular player has unlocked. Owned by a <see cref="ColonyGroup"/>.
    /// </summary>
    public class ColonyScienceState : IEquatable<ColonyScienceState>, IComparable<ColonyScienceState>
    {
        /// <summary>
        /// Availability flags indexed by ScienceKey.Index. CompleteAllResearch skips any key whose
        /// bit is false, and SendOnColonyActive sends the whole array to the client.
        /// </summary>
        public class ScienceAvailabilityMask
        {
            public Welremex.Collections.BitArray Bits { get; }

            public ScienceAvailabilityMask(int sciences)
            {
                Bits = new Welremex.Collections.BitArray(sciences, true);
            }

            /// <summary>
            /// An unknown string key resolves to index 0, so it reads and writes bit 0 rather than
            /// failing.
            /// </summary>
            public bool GetAvailable(string scienceKey) => GetAvailable(new ScienceKey(scienceKey));

            public bool GetAvailable(ScienceKey scienceKey) => Bits[(int) scienceKey.Index];

            public bool SetAvailable(string scienceKey, bool state) =>
                SetAvailable(new ScienceKey(scienceKey), state);

            public bool SetAvailable(ScienceKey scienceKey, bool state)
            {
                if (state)
                    return Bits.SetBitTrue((int) scienceKey.Index);
                return Bits.SetBitFalse((int) scienceKey.Index);
            }
        }

        /// <summary>
        /// Gets the <see cref="ColonyGroup"/> this science state owned by.
        /// </summary>
        public ColonyGroup Colony { get; }
        
        /// <summary>
        /// Gets which science has been completed.
        /// </summary>
        public Welremex.Collections.SortedSet<ScienceKey> CompletedScience { get; }
        
        public ScienceAvailabilityMask ScienceMask { get; }

        /// <summary>
        /// Inits a <see cref="ColonyScienceState"/> for a colony.
        /// </summary>
        /// <param name="colony">Colony this belongs to.</param>
        /// <param name="scienceLength">The number of science keys that currently registered.</param>
        public ColonyScienceState(ColonyGroup colony, int scienceLength = -1)
        {
            Colony = colony;
            CompletedScience =
                new Welremex.Collections.SortedSet<ScienceKey>(3, null);

            // -1 means the mask is sized from the science manager: with a highest used key of 40
            // it gets 41 bits, covering indices 0 through 40.
            if (scienceLength == -1)
                scienceLength = ServerManager.ScienceManager.HighestUsedKey + 1;

            ScienceMask = new ScienceAvailabilityMask(scienceLength);
        }

        /// <summary>
        /// Called when a client clicks on a <see cref="Science"/> key.
        /// </summary>
        /// <param name="reader">Message from the client.</param>
        public void OnClientClick(ByteReader reader)
        {
            // The click type is read before the key index, matching the order in which the message
            // carries them.
            int clickType = reader.ReadVariableInt();

            ScienceKey scienceKey = new ScienceKey(reader.ReadVariableUInt());

            // Clicks on keys that are already completed or not registered are dropped without a
            // reply.
            if (CompletedScience.Contains(scienceKey))
                return;

            IResearchable parsedAssigned = scienceKey.Researchable;
            if (parsedAssigned == null)
                return;

            switch (clickType)
            {
                // Type 1 is the only handled click, and the research completes only when the
                // researchable's conditions pass for this colony.
                case 1:
                    if (parsedAssigned.TryTriggerConditions(Colony))
                        CompleteReseach(parsedAssigned, EResearchCompletionReason.ProgressCompleted);
                    break;
                default:
                    Log.WriteWarning($"Unsupported science click type: {clickType}");
                    break;
            }
        }

        #region Json
        
        public void LoadJSON(JObject node)
        {
            if (node == null) return;

            // The version field is read but not used, so every save is parsed the same way.
            int _ =  node.GetAsOrDefault("v", -1);

            if (node.TryGetValue("completed", out JArray completedArray))
            {
                // Shared by all recursive calls so each key is visited once, which also stops
                // dependency cycles from recursing forever.
                HashSet<ScienceKey> Completeds = new HashSet<ScienceKey>();
                void LoadCompleteNested(IResearchable researchable, ScienceKey key)
                {
                    if (!Completeds.Add(key))
                        return;        // already seen

                    if (researchable == null)
                        researchable = key.Researchable;

                    if (researchable == null)
                        return; // initial key couldn't be found in science manager

                    // Dependencies are completed before the key itself, so their callbacks run
                    // first, and they are completed even when the save did not list them.
                    if (researchable.TryGetCondition(out ScienceDependenciesCondition condition))
                    {
                        for (int i = 0; i < condition.Dependencies.Count; i++)
                        {
                            IResearchable dependency = ServerManager.ScienceManager.GetResearch(condition.Dependencies[i]);

                            if(dependency != null)
                                LoadCompleteNested(dependency, dependency.AssignedKey);
                            else
                                Log.WriteWarning("Could not find dependency " + condition.Dependencies[i] + " for " + researchable.GetKey());
                        }
                    }

                    // The Loaded reason sends no notifications or sounds, and passing false for
                    // sendUpdate avoids one network message per loaded key.
                    CompleteReseach(researchable, EResearchCompletionReason.Loaded, false);
                }
                
                IEnumerable<ScienceKey> keys = from keyNode in completedArray select new ScienceKey((uint) keyNode);
                foreach (ScienceKey key in keys)
                    LoadCompleteNested(null, key);
            }
        }

        public bool SaveJSON(out JObject node)
        {
            node = new JObject {
                { "v", 1 },
            };

            // An empty state writes no completed array, and LoadJSON treats a missing array as
            // nothing completed.
            if(CompletedScience.Count > 0)
            {
                JArray completedArray = new JArray();
                node["completed"] = completedArray;
                for (int i = 0; i < CompletedScience.Count; i++)
                {
                    completedArray.Add(CompletedScience[i].Index);
                }
            }

            return true;
        }

        #endregion

        public void Clear()
        {
            CompletedScience.Clear();
            // No update is sent here, so clients keep their old list until the next SendUpdate.
            Colony.ResetThreatLevelCaches();
        }

        /// <summary>
        /// Completes the reseach for a <see cref="IResearchable"/>.
        /// </summary>
        /// <param name="researchable">Researchable to complete.</param>
        /// <param name="completionReason">A reason for why the reaseach is being completed.</param>
        public void CompleteReseach(IResearchable researchable, EResearchCompletionReason completionReason, bool sendUpdate = true)
        {
            // If the key is already completed, the whole call does nothing, so repeated
            // completions never rerun callbacks or messages.
            if(CompletedScience.AddIfUnique(researchable.AssignedKey))
            {
                // A throwing callback is logged and the key stays completed, so the messages and
                // the update still go out.
                try { researchable.OnResearchComplete(this, completionReason); }
                catch (Exception e) { Log.WriteException("Exception completing research " + researchable.GetKey() + ":", e); }
                OnCompletedSendMessages(completionReason, researchable);
                if (sendUpdate)
                    this.SendUpdate();
            }
        }

        /// <summary>
        /// Sends notifications about research being completed to players.
        /// </summary>
        /// <param name="reason">Reason researchable was completed.</param>
        /// <param name="researchable">Researchable being completed.</param>
        public void OnCompletedSendMessages(EResearchCompletionReason reason, IResearchable researchable)
        {
            // Only progress and trade completions notify. Loaded, cheat and any other reasons stay
            // silent.
            if (reason == EResearchCompletionReason.ProgressCompleted || reason == EResearchCompletionReason.Trade)
            {
                Colony.NotificationManager.TriggerResearchCompleteNotification(researchable.AssignedKey);
                for (int i = 0; i < Colony.Owners.Count; i++)
                {
                    Players.Player player = Colony.Owners[i];
                    // The sound plays only for owners whose active colony group is this one.
                    if (player.ActiveColonyGroup == Colony)
                        AudioManager.SendAudio(player, "researchComplete");
                }
            }
        }

        /// <summary>
        /// Complete all researchables, for debugging.
        /// </summary>
        public void CompleteAllResearch(bool sendUpdate = true)
        {
            void CompleteNested(ScienceKey key)
            {
                // Keys marked unavailable, including unavailable dependencies, are never completed
                // here.
                if (!ScienceMask.GetAvailable(key))
                    return;

                // The key is added before its dependencies are walked, so a cycle that leads back
                // to it returns here instead of looping.
                if (!CompletedScience.AddIfUnique(key))
                    return;

                IResearchable researchable = key.Researchable;
                
                if (researchable.TryGetCondition(out ScienceDependenciesCondition condition))
                {
                    for (int i = 0; i < condition.Dependencies.Count; i++)
                    {
                        string dependency = condition.Dependencies[i];
                        IResearchable dependencyResearchable = ServerManager.ScienceManager.GetResearch(dependency);

                        if (dependencyResearchable != null)
                            CompleteNested(dependencyResearchable.AssignedKey);
                    }
                }

                // Dependencies were handled above, so their callbacks run before this one. This
                // path sends no notifications.
                try { researchable.OnResearchComplete(this, EResearchCompletionReason.Cheat); }
                catch (Exception e) { Log.WriteException($"Exception completing research {key.Index}:", e); }
            }

            Dictionary<ScienceKey, IResearchable> items = ServerManager.ScienceManager.ScienceKeyToResearchableMapping;

            foreach (ScienceKey key in items.Keys)
                CompleteNested(key);

            if (sendUpdate)
                SendUpdate();
            
            // Threat is recomputed and sent after every key has been completed.
            Colony.RecalculateThreat();
            Colony.SendThreatLevelsToActiveOwners();
        }

        /// <summary>
        /// Gets the bytes when this science status is updated.
        /// </summary>
        /// <param name="bRaw">Byte builder to store the bytes into.</param>
        public void GetUpdateBytes(ByteBuilder bRaw)
        {
            bRaw.Write(ClientMessageType.ScienceComplete);
            // The full completed list is sent each time, not a delta: with keys 3 and 7 completed,
            // the message holds the type, then 2, 3 and 7.
            bRaw.WriteVariable((uint)CompletedScience.Count);
            for (int i = 0; i < CompletedScience.Count; i++)
            {
                bRaw.WriteVariable(CompletedScience[i].Index);
            }
        }

        /// <summary>
        /// Sends updated results to listening clients.
        /// </summary>
        public void SendUpdate()
        {
            // Nothing is built when no owner needs the message.
            if (Players.ShouldSendAny(Colony.Owners, Colony))
            {
                using (ByteBuilder bRaw = ByteBuilder.Get())
                {
                    GetUpdateBytes(bRaw);
                    Players.SendToActive(Colony.Owners, Colony, bRaw);
                }
            }
        }
        
        /// <summary>
        /// Sends the science update on Colony Active
        /// </summary>
        /// <param name="player"></param>
        public void SendOnColonyActive(Players.Player player)
        {
            using (ByteBuilder bRaw = ByteBuilder.Get())
            {
                GetUpdateBytes(bRaw);
                NetworkWrapper.Send(bRaw, player);
                // Reset clears the first message's bytes so the builder can be reused for the mask
                // message.
                bRaw.Reset();
                bRaw.Write(ClientMessageType.GetScienceMask);

                // The mask is read through the colony's science data rather than this instance's
                // own property.
                Welremex.Collections.BitArray sentMask = Colony.ScienceData.ScienceMask.Bits;

                // The bit count goes before the bits so the client knows how many to read.
                bRaw.WriteVariable((uint)sentMask.Length);
                sentMask.WriteToBytes(bRaw);

                NetworkWrapper.Send(bRaw, player);
            }
        }
        
        /// <summary>
        /// Equality is by identity, while CompareTo orders by colony group ID, so two distinct
        /// states for the same colony compare as 0 but are not equal.
        /// </summary>
        public bool Equals(ColonyScienceState other) => ReferenceEquals(this, other);

        public int CompareTo(ColonyScienceState other) => 
            Colony.ColonyGroupID.Value.CompareTo(other.Colony.ColonyGroupID.Value);
    }
}
