/*
 * Defines DummyResearchable, a placeholder for a science key that exists in saved data without any
 * behaviour. It never meets or triggers conditions, has no client unlocks or conditions, returns a
 * default icon and does nothing on completion, so it only carries its key string and assigned
 * ScienceKey.
 */
using System;
using System.Collections.Generic;
using Science;
using static ModLoader;
using Welremex;
using ModLoaderInterfaces;
using Shared;
using System.Linq;
using static Players;

namespace Science
{
    public partial class ScienceManager
    {
        /// <summary>
        /// Dummy researchables represent science items that exist, but do not have any behaviour bound to them
        /// </summary>
        public class DummyResearchable : IResearchable
        {
            public ScienceKey AssignedKey { get; set; }
            string Key;

            public DummyResearchable(string key)
            {
                this.Key = key;
            }

            /// <summary>
            /// Always false, so a dummy can never be completed through its conditions.
            /// </summary>
            public bool AreConditionsMet(ColonyScienceState manager)
            {
                return false;
            }

            public IList<ScienceUnlockClient> GetClientUnlocks()
            {
                return null;
            }

            public FileTable.FileID GetIcon()
            {
                return new FileTable.FileID();
            }

            public string GetKey()
            {
                return Key;
            }

            public void OnResearchComplete(ColonyScienceState manager, EResearchCompletionReason reason)
            {
            }

            public bool TryTriggerConditions(ColonyGroup colony)
            {
                return false;
            }

            public bool TryGetCondition<T>(out T val) where T : IResearchableCondition
            {
                val = default;
                return false;
            }

            /// <summary>
            /// Writes the assigned index and key, then fixed constants in place of the remaining
            /// per-entry fields of the researchables packet.
            /// </summary>
            public void WriteTo(ByteBuilder b)
            {
                b.WriteVariable(AssignedKey.Index);
                b.Write(GetKey());
                b.Write(float.MaxValue);
                b.WriteVariable(0u);
                b.WriteVariable(0);
                b.Write((byte)0);
                b.WriteVariable(0u);
            }
        }
    }
}
