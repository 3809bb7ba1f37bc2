using System.Collections.Generic;
using System.Linq;
using static Players;
using Science;
using Shared.Networking;
using static ModLoader;
using Welremex;
using Recipes;
using NPC;

namespace Science
{
    public partial class ScienceManager
    {
        #region ServerStorage
        
        public Dictionary<string, ScienceKey> ScienceStringToKeyMapping { get; set; }
        public Dictionary<ScienceKey, IResearchable> ScienceKeyToResearchableMapping { get; set; }
        public Dictionary<NPCType, ScienceKey> NPCTypeUnlockMapping { get; set; }

        public int TotalResearchCount
        {
            get { return ScienceKeyToResearchableMapping.Count; }
        }

        #endregion ServerStorage

        public ScienceManager()
        {
            ScienceKeyToResearchableMapping = new Dictionary<ScienceKey, IResearchable>();
            ScienceStringToKeyMapping = new Dictionary<string, ScienceKey>();
            
            // Registration starts assigning at 1, so it never hands out key 0.
            NextUnusedID = 1;
            HighestUsedKey = 0;
        }

        private IResearchable[] _Researchables;

        public IResearchable[] Researchables
        {
            get
            {
                // This is a cached snapshot. RegisterResearchable and LoadMapping clear it
                // whenever the mapping changes.
                return _Researchables ?? (_Researchables = ScienceKeyToResearchableMapping.Values.ToArray());
            }
        }

        private IResearchable[] _DummyResearchables;

        public IResearchable[] DummyResearchables
        {
            get
            {
                // Built from Researchables, so it has to be cleared together with that cache.
                return _DummyResearchables ?? (_DummyResearchables = Researchables.Where(res => res is DummyResearchable).ToArray());
            }
        }

        private DefaultResearchable[] _ThreatResearchables;

        public DefaultResearchable[] ThreatResearchables
        {
            get {
                return _ThreatResearchables ?? (_ThreatResearchables = Researchables.Where(res => res is DefaultResearchable def && def.ThreatIncrease != null).Select(res => res as DefaultResearchable).ToArray());
            }
        }

        public IResearchable GetResearch(string key)
        {
            if (this.ScienceStringToKeyMapping.TryGetValue(key, out ScienceKey index))
            {
                // This relies on both maps always being filled together. A key present only in the
                // string map would throw here.
                return ScienceKeyToResearchableMapping[index];
            }

            return null;
        }

        public bool TryGetResearch(string key, out IResearchable res)
        {
            if (this.ScienceStringToKeyMapping.TryGetValue(key, out ScienceKey index))
            {
                res = ScienceKeyToResearchableMapping[index];
                return true;
            }
            res = null;
            return false;
        }
        
        public ScienceKey GetKey(string scienceKey)
        {
            return new ScienceKey(scienceKey);
        }

        /// <summary>
        /// Pre-built packet describing all registered researchables
        /// </summary>
        byte[] ResearchPackage { get; set; }

        public void SendResearchPacket(Player player)
        {
            // ResearchPackage is only built in Load, so this must not run before Load.
            NetworkWrapper.Send(ResearchPackage, player);
        }

        private uint NextUnusedID { get; set; }

        private bool AllowRegistering { get; set; }

        /// <summary>
        /// Assigns a ScienceKey to a non-null Researchable. If the researchable already exists, it will not be assigned a new ScienceKey.
        /// </summary>
        /// <param name="researchable">The researchable instance to place in the system</param>
        public void RegisterResearchable(IResearchable researchable)
        {
            if (researchable == null)
                return;

            if (!AllowRegistering)
            {
                Log.WriteWarning("ScienceManager is not ready for adding researchables. Add them in the OnAddResearchables callback instead");
                return;
            }

            researchable.GetIcon(); // loads the FileID
            
            string key = researchable.GetKey();

            // A known key keeps its saved index, so indices stay stable across saves. The dummy
            // entry loaded for it is replaced further below.
            if (ScienceStringToKeyMapping.TryGetValue(key, out ScienceKey index))
            {
                researchable.AssignedKey = index;
            }
            else // no key -> assign an unused one
            {
                // Skips indices already taken by the loaded mapping. For example, with 1, 2 and 5
                // saved, new keys get 3, 4 and then 6.
                while (ScienceKeyToResearchableMapping.ContainsKey(new ScienceKey(NextUnusedID)))
                    ++NextUnusedID; // use the next one instead!
                
                researchable.AssignedKey = new ScienceKey(NextUnusedID++);
                ScienceStringToKeyMapping[key] = researchable.AssignedKey;
                // also insert the new mapping into the database
                ServerManager.SaveManager.WorldDataBase.InsertScienceMapping(key, (int)researchable.AssignedKey.Index);
            }

            HighestUsedKey = System.Math.Max(HighestUsedKey, (int)researchable.AssignedKey.Index);

            ScienceKeyToResearchableMapping[researchable.AssignedKey] = researchable;
            _Researchables = null;
            _DummyResearchables = null;
        }

        /// <summary>
        /// Populates ScienceKeyToResearchableMapping and ScienceStringToKeyMapping with saved data from the file
        /// </summary>
        public void LoadMapping()
        {
            // Load key-value mapping of [science string -> index]
            // If a DefaultResearchable with the same key is registered then it'll overwrite this entry
            // Use dummy researchables that are completely inert since no behavior from a researchable is requested
            foreach (var kvp in ServerManager.SaveManager.WorldDataBase.ExtractScienceMapping())
            {
                // The database stores the index as an int, so it is cast back to uint here.
                ScienceKey index = new ScienceKey((uint)kvp.Value);
                DummyResearchable researchable = new DummyResearchable(kvp.Key);
                researchable.AssignedKey = index;

                HighestUsedKey = System.Math.Max(HighestUsedKey, (int)index.Index);

                ScienceStringToKeyMapping[kvp.Key] = index;
                ScienceKeyToResearchableMapping[index] = researchable;
            }
            _Researchables = null;
            _DummyResearchables = null;
        }

        /// <summary>
        /// Populates ScienceKeyToResearchableMapping, ScienceStringToKeyMapping, and NPCTypeUnlockMapping by using callbacks and patches
        /// </summary>
        public void Load()
        {
            // Registration is only accepted while OnAddResearchables runs. Calls made outside this
            // window are rejected with a warning.
            AllowRegistering = true;
            // we got it loaded, now add all!
            ModLoader.Callbacks.OnAddResearchables.Invoke();
            AllowRegistering = false;

            Log.Write($"Found {TotalResearchCount} registered researchables");

            // Both steps must run after registration so they cover every researchable.
            MakeResearchablesPacket();
            ProcessUnlockedJobs();
        }

        /// <summary>
        /// Creates a prepared packet to send to all new clients. Contains all registered researchables
        /// </summary>
        void MakeResearchablesPacket()
        {
            using (var packet = ByteBuilder.Get())
            {
                // tell client how to handle the incoming packet
                packet.Write(ClientMessageType.ResearchablesFullUpdate);
                using (var clientPacket = ByteBuilder.Get())
                {
                    // A mismatch is only logged. The packet is still built from the
                    // key-to-researchable side.
                    if (ScienceStringToKeyMapping.Count != ScienceKeyToResearchableMapping.Count)
                    {
                        Log.WriteError($"Science string->index and index->science mapping are different lengths! ({ScienceStringToKeyMapping.Count} and {ScienceKeyToResearchableMapping.Count})");
                    }

                    var researchables = Researchables;
                    // The client reads the count first, then that many entries written back to
                    // back.
                    clientPacket.WriteVariable((uint)researchables.Length);
                    foreach (IResearchable researchable in researchables)
                        researchable.WriteTo(clientPacket);

                    // The message type stays outside the compressed block.
                    packet.WriteCompressed(clientPacket);
                }

                ResearchPackage = packet.ToArray();
            }
        }
    }
}
