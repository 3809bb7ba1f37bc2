/*
 * Keeps the process-wide registry of item types. IndexLookup maps type names to ushort indexes in
 * both directions, _TypeByUShort maps those indexes to ItemType definitions, and Solids caches
 * each registered type's solid flag by index. A name must reach IndexLookup through GetOrGenerate,
 * Register or ReadTypesMapping before lookups by name can resolve it. ItemType objects then enter
 * through RegisterType, which also fires the mod loader's registration callback. ItemType bundles
 * a type's settings with its behaviours, parent chain, colliders and attachment rules, and
 * attachment checks are done by box containment in each block's local space.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ItemTypes
{
    #region Static Members
    /// <summary>
    /// Registered types keyed by ItemIndex; RegisterType overwrites any existing entry at the same
    /// index without a check, and Reset leaves this dictionary as it is.
    /// </summary>
    public static Dictionary<ushort, ItemType> _TypeByUShort = new Dictionary<ushort, ItemType>();
    /// <summary>
    /// One bit per index, and every bit starts true, so an index with no registered type reads as
    /// solid; RegisterType overwrites the bit with that type's IsSolid, and Reset refills every bit
    /// with true.
    /// </summary>
    public static BitArray Solids = new BitArray(ushort.MaxValue, true);

    /// <summary>
    /// Types with at least one category, built lazily from _TypeByUShort on first read and rebuilt
    /// whenever the cached list is null or empty.
    /// </summary>
    public static List<ItemType> NotableTypes
    {
        get
        {
            if (notableTypes == null || notableTypes.Count == 0) FindNotableItems();
            return notableTypes;
        }
    }

    /// <summary>
    /// Order matters: the index entry and the Solids bit are written before the
    /// OnItemTypeRegistered callback runs, so handlers can already look the type up. The Solids bit
    /// is a copy, so setting IsSolid on the type later leaves it unchanged.
    /// </summary>
    public static void RegisterType (ItemType type)
    {
        ItemTypes._TypeByUShort [type.ItemIndex] = type;
        ItemTypes.Solids [type.ItemIndex] = type.IsSolid;

        if (type.Categories != null && type.Categories.Count > 0)
        {
            // Only categorized types can change NotableTypes, so registering any other type keeps
            // the cached list.
            notableTypes = null; // Reset this, so we regenerate it later.
        }

        ModLoader.Callbacks.OnItemTypeRegistered.Invoke(type);
    }

    /// <summary>
    /// An unregistered index yields the type registered under the name missingerror; if that name
    /// has no index, GetIndex throws ArgumentException.
    /// </summary>
    public static ItemType GetType(ushort type)
    {
        ItemType toReturn;

        if (TryGetType(type, out toReturn)) return toReturn;

        return _TypeByUShort [ItemTypes.IndexLookup.GetIndex("missingerror")];
    }

    /// <summary>
    /// An unknown name maps to index 0, which Reset binds to air, so it returns whatever type is
    /// registered at 0 and falls back to missingerror only when nothing is.
    /// </summary>
    public static ItemType GetType(string type)
    {
        ushort index;
        if (!ItemTypes.IndexLookup.TryGetIndex(type, out index))
            index = 0;

        return GetType(index);
    }

    public static bool TryGetType(ushort type, out ItemType itemType)
    {
        return ItemTypes._TypeByUShort.TryGetValue(type, out itemType);
    }

    /// <summary>
    /// Unlike GetType(string), an unknown name gives false with itemType null rather than a
    /// fallback type.
    /// </summary>
    public static bool TryGetType(string type, out ItemType itemType)
    {
        itemType = null;
        ushort index;
        if (!ItemTypes.IndexLookup.TryGetIndex(type, out index))
            return false;

        return TryGetType(index, out itemType);
    }

    /// <summary>
    /// Restores the name table to just air at index 0, marks every index solid and drops the
    /// notable cache; registered ItemType objects stay in _TypeByUShort.
    /// </summary>
    public static void Reset()
    {
        Solids = new BitArray(ushort.MaxValue, true);
        ItemTypes.IndexLookup.Reset();
        notableTypes = null;
    }

    /// <summary>
    /// Reads a compressed block holding a variable-length count followed by that many index and
    /// name pairs. Pairs go through Register with preExisting true, so nothing is written back to
    /// the world database. Pairs at index 0 are skipped, and a name or index already present makes
    /// Register throw.
    /// </summary>
    public static void ReadTypesMapping(ByteReader reader)
    {
        using (var mappingReader = reader.ReadCompressed())
        {
            var mappingCount = mappingReader.ReadVariableInt();
            for (int i = 0; i < mappingCount; i++)
            {
                var itemIndex = mappingReader.ReadVariableUShort();
                var itemName = mappingReader.ReadString();
                ItemTypes.IndexLookup.Register(itemName, itemIndex, true);
            }
        }
    }

    /// <summary>
    /// Appends to notableTypes; the getter only calls this when the list is null or empty, so
    /// entries are not added twice.
    /// </summary>
    static void FindNotableItems()
    {
        if (notableTypes == null)
        {
            notableTypes = new List<ItemType>();
        }
        foreach (ItemType type in _TypeByUShort.Values)
        {
            if (type.Categories != null && type.Categories.Count > 0)
            {
                notableTypes.Add(type);
            }
        }
    }
    private static List<ItemType> notableTypes = null;

    #endregion

    #region Subclasses

    /// <summary>
    /// With opt-in serialization, only chance and the Amount and Type properties reach JSON; the
    /// InventoryItem field itself is not serialized.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct ItemTypeDrops
    {
        public InventoryItem item;
        [JsonProperty]
        public float chance;

        [JsonProperty]
        public int Amount { get { return item.Amount; } }
        [JsonProperty]
        public ushort Type { get { return item.Type; } }

        public ItemTypeDrops(ushort type, int amount = 1, float chance = 1f)
        {
            this.item = new InventoryItem(type, amount);
            this.chance = chance;
        }

        /// <summary>
        /// Reads type, amount and chance in the same order ToBytes writes them, so changing one
        /// side requires changing the other.
        /// </summary>
        public ItemTypeDrops(ByteReader reader)
        {
            this.item = new InventoryItem(reader.ReadVariableUShort(), reader.ReadVariableInt());
            this.chance = reader.ReadF32();
        }

        public void ToBytes(ByteBuilder b)
        {
            b.WriteVariable(this.item.Type);
            b.WriteVariable(this.item.Amount);
            b.Write(this.chance);
        }

		/// <summary>
		/// Treats chance as a probability: a chance of 0.25 yields the item only when the roll
		/// between 0 and 1 is at most 0.25, and otherwise gives a default InventoryItem.
		/// </summary>
		public InventoryItem RollResult()
		{
			if(Welremex.Random.NextFloat(0f, 1f) <= this.chance)
				return this.item;
			else
				return default(InventoryItem);
		}

		/// <summary>
		/// Picks exactly one drop and treats each chance as a relative weight rather than a
		/// probability. Example: chances 1 and 3 give a total of 4; a roll of 2.5 leaves 1.5 after
		/// the first drop and -1.5 after the second, so the second drop is returned. A single drop
		/// is returned without rolling, and an empty list gives a default InventoryItem.
		/// </summary>
		public static InventoryItem GetWeightedRandom(List<ItemTypeDrops> drops)
		{
			int length = drops.Count;
			if(length > 1)
			{
				float totalChance = 0f;
				for(int i = 0; i < length; i++)
					totalChance += drops[i].chance;
				totalChance = Welremex.Random.NextFloat(0f, totalChance);
				for(int i = 0; i < length; i++)
				{
					totalChance -= drops[i].chance;
					// The i == length - 1 test returns the last drop even when float rounding
					// leaves a small positive remainder after all the subtractions.
					if (totalChance <= 0f || i == length - 1)
						return drops[i].item;
				}
				return default(InventoryItem);
			}
			else if (length == 1)
				return drops[0].item;
			else
				return default(InventoryItem);
		}
    }

    /// <summary>
    /// Equals, GetHashCode and CompareTo use ItemIndex only, while == and != compare references, so
    /// two distinct instances with the same index are Equals but not ==.
    /// </summary>
    public class ItemType : IEquatable<ItemType>, IComparable<ItemType>
    {
        public ushort ItemIndex;
        public ushort MaxStackSize;
        public byte LightingTransparency;
        public EPathingImpact PathingImpact;
        public string Name;
        public int DestructionTime;

        public JObject CustomDataNode;

        public Color32 Color;

        public ItemMeshSettings Mesh;

        public string IconPath;
        public FileTable.FileID Icon;
        public string OnRemoveAudio;
        public string OnPlaceAudio;
        public string ParentType;
        public string RotatedXPlus;
        public string RotatedXMinus;
        public string RotatedZPlus;
        public string RotatedZMinus;
        public string SideAll;
        public string SideXPlus;
        public string SideXMinus;
        public string SideYPlus;
        public string SideYMinus;
        public string SideZPlus;
        public string SideZMinus;
        public List<string> Categories;

        public List<ItemTypeDrops> OnRemoveItems;

        public List<Collider> Colliders;
        public Welremex.Collections.StructList<AttachmentProviderCollider> AttachmentProviders;
        public Welremex.Collections.StructList<AttachmentRequirementCollider> AttachmentRequirements;
        public ItemTypeFlags TypeFlags;
        public ushort ColonyPointsMeal;
        public ushort SanctifiedPointsMeal;
        public EFertileState BlockFertility;
        public EFertileState RequiredFertilityBelow;

        /// <summary>
        /// True when at least one collider affects physics; a null or empty Colliders list counts
        /// as having none.
        /// </summary>
        public bool CollidersAnyPhysics
        {
            get
            {
                if (Colliders == null || Colliders.Count == 0) return false;
                for (int i = 0; i < Colliders.Count; i++) if (Colliders[i].ImpactsPhysics) return true;
                return false;
            }
        }
        public bool CollidersAnySelection
        {
            get
            {
                if (Colliders == null || Colliders.Count == 0) return false;
                for (int i = 0; i < Colliders.Count; i++) if (Colliders[i].ImpactsPlayerSelection) return true;
                return false;
            }
        }

        /// <summary>
        /// Counts the colliders with ImpactsPhysics set; a null or empty Colliders list gives 0.
        /// </summary>
        public int ColliderCountWithPhysics
        {
            get
            {
                if (Colliders == null || Colliders.Count == 0) return 0;
                int count = 0;
                for (int i = 0; i < Colliders.Count; i++) if (Colliders[i].ImpactsPhysics) count++;
                return count;
            }
        }
        public int ColliderCountWithSelection
        {
            get
            {
                if (Colliders == null || Colliders.Count == 0) return 0;
                int count = 0;
                for (int i = 0; i < Colliders.Count; i++) if (Colliders[i].ImpactsPlayerSelection) count++;
                return count;
            }
        }

        /// <summary>
        /// Clears AttachedBehaviours, so SetBehaviours has to run after this call or the behaviours
        /// are lost.
        /// </summary>
        public void SetCustomDataNode (JObject obj)
        {
            this.CustomDataNode = obj;

            this.AttachedBehaviours = null;
        }

        public void SetBehaviours (Behaviour[] behaviours)
        {
            AttachedBehaviours = behaviours;
        }

        /// <summary>
        /// Accepts a mix of plain strings and objects. Example: ["a", {"id":"b"}, 5] sizes the
        /// array to 2, stores a with null JSON and b with its object, and logs an error for the
        /// number. Comments are skipped without a log, and an array with no string or object
        /// entries sets AttachedBehaviours to null.
        /// </summary>
        public void SetBehaviours(JArray behaviourArray)
        {
            if (behaviourArray == null || behaviourArray.Count == 0)
            {
                AttachedBehaviours = null;
            }
            else
            {
                // Supports inter-mixing string Type with JObject type
                int validElementCount = behaviourArray.Where (token => token.Type == JTokenType.String || token.Type == JTokenType.Object).Count();

                if (validElementCount == 0)
                {
                    AttachedBehaviours = null;
                }
                else
                {
                    // Sized from the pre-count so that writeIndex ends exactly at the array
                    // length, since skipped tokens do not advance it.
                    AttachedBehaviours = new Behaviour[validElementCount];
                    int writeIndex = 0;

                    for (int i = 0; i < behaviourArray.Count; i++)
                    {
                        var token = behaviourArray [i];

                        if (token.Type == JTokenType.String)
                        {
                            AttachedBehaviours [writeIndex++] = new Behaviour { 
                                Identifier = token.Value<string>(), 
                                JSON = null
                            };
                        }
                        else if (token.Type == JTokenType.Object)
                        {
                            AttachedBehaviours [writeIndex++] = new Behaviour { 
                                Identifier = behaviourArray [i].Value<string>("id"),
                                JSON = behaviourArray [i] as JObject
                            };
                        }
                        else if (token.Type != JTokenType.Comment)
                        {
                            Log.WriteError( $"Attachbehaviour node for type {Name} but node type {token.Type} in the array, not supported" );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches identifiers ordinally, character by character, so this span overload agrees with
        /// the string overload's == comparison.
        /// </summary>
        public bool HasBehaviour(ReadOnlySpan<char> behaviour)
        {
            if (AttachedBehaviours == null) return false;

            for (int i = 0; i < AttachedBehaviours.Length; i++)
                if (EqualsString(AttachedBehaviours[i].Identifier, behaviour)) return true;

            return false;
        }

        /// <summary>
        /// Compares lengths first, so the loop never indexes past the end of either side.
        /// </summary>
        private static bool EqualsString(string A, ReadOnlySpan<char> B)
        {
            if (A.Length != B.Length)
                return false;
            
            for (int i = 0; i < A.Length; i++)
            {
                if (A[i] != B[i])
                    return false;
            }

            return true;
        }

        public bool HasBehaviour(string behaviour)
        {
            if (AttachedBehaviours == null) return false;

            for (int i = 0; i < AttachedBehaviours.Length; i++)
                if (AttachedBehaviours[i].Identifier == behaviour) return true;

            return false;
        }

        /// <summary>
        /// Checks this type and then walks up through ParentItemType one level per call; the first
        /// type in the chain that has the behaviour ends the search.
        /// </summary>
        public bool HasBehaviourRecursive(string behaviour)
        {
            if (HasBehaviour(behaviour)) return true;

            return (ParentType != null && ParentItemType.HasBehaviourRecursive(behaviour));
        }

        public bool HasBehaviour (string behaviour, out JObject node)
        {
            node = null;

            if (AttachedBehaviours == null) return false;

            for (int i = 0; i < AttachedBehaviours.Length; i++)
            {
                if (AttachedBehaviours[i].Identifier == behaviour)
                {
                    node = AttachedBehaviours[i].JSON;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// node comes from the nearest type in the chain that has the behaviour, so a child's entry
        /// hides its parent's; node is null when the matched entry was given as a plain string.
        /// </summary>
        public bool HasBehaviourRecursive (string behaviour, out JObject node)
        {
            if (HasBehaviour(behaviour, out node))
                return true;

            return (ParentType != null && ParentItemType.HasBehaviourRecursive(behaviour, out node));
        }

		/// <summary>
		/// Follows ParentItemType at most 100 times and returns the type reached at that point, so
		/// for a chain longer than 100 the result is not the topmost type.
		/// </summary>
		public ItemType GetRootParentType()
		{
			const int maxLoops = 100;

			ItemType currentType = this;

			for (int i = 0; i < maxLoops; i++)
			{
				ItemType parentType = currentType.ParentItemType;
				if (parentType != null)
					currentType = parentType;
				else
					break;
			}

			return currentType;
		}

        /// <summary>
        /// Walks upward from the direct parent and compares by reference; a type is not counted as
        /// its own parent.
        /// </summary>
        public bool HasParentType(ItemType type)
        {
            ItemType parentItemType = ParentItemType;
            while (parentItemType != null)
            {
                if (parentItemType == type)
                    return true;
                parentItemType = parentItemType.ParentItemType;
            }
            return false;
        }

        /// <summary>
        /// Resolves ParentType by name on every access. GetIndex throws ArgumentException if the
        /// name has no index, and an index with no registered type gives the missingerror type
        /// through GetType.
        /// </summary>
        public ItemType ParentItemType
        {
            get
            {
                if (ParentType == null) return null;
                return ItemTypes.GetType(ItemTypes.IndexLookup.GetIndex(ParentType));
            }
        }

        public bool PathingImpactAsAir { get { return PathingImpact == EPathingImpact.AsAir; } }
        /// <summary>
        /// True only for AsSolid; AsUntouchableSolid does not count as something to stand on.
        /// </summary>
        public bool PathingImpactCanStandOn { get { return PathingImpact == EPathingImpact.AsSolid; } }

        /// <summary>
        /// Each flag property here and below reads one bit of TypeFlags, and its setter sets or
        /// clears only that bit, leaving the others as they were.
        /// </summary>
        public bool IsDestructible
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.isDestructible) != ItemTypeFlags.None;
            }
            set
            {
                if (value == true) this.TypeFlags |= ItemTypeFlags.isDestructible;
                else this.TypeFlags &= ~ItemTypeFlags.isDestructible;
            }
        }
        public bool IsRotatable
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.isRotatable) != ItemTypeFlags.None;
            }
            set
            {
                if (value == true) this.TypeFlags |= ItemTypeFlags.isRotatable;
                else this.TypeFlags &= ~ItemTypeFlags.isRotatable;
            }
        }
        public bool IsSolid
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.isSolid) != ItemTypeFlags.None;
            }
            set
            {
                if (value == true) this.TypeFlags |= ItemTypeFlags.isSolid;
                else this.TypeFlags &= ~ItemTypeFlags.isSolid;
            }
        }
        public bool IsPlaceable
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.isPlaceable) != ItemTypeFlags.None;
            }
            set
            {
                if (value == true) this.TypeFlags |= ItemTypeFlags.isPlaceable;
                else this.TypeFlags &= ~ItemTypeFlags.isPlaceable;
            }
        }
        public bool NeedsBase
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.needsBase) != ItemTypeFlags.None;
            }
            set
            {
                if (value == true) this.TypeFlags |= ItemTypeFlags.needsBase;
                else this.TypeFlags &= ~ItemTypeFlags.needsBase;
            }
        }
        public bool CanBuildUpon
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.canBuildUpon) != ItemTypeFlags.None;
            }
            set
            {
                if (value == true) this.TypeFlags |= ItemTypeFlags.canBuildUpon;
                else this.TypeFlags &= ~ItemTypeFlags.canBuildUpon;
            }
        }

        /// <summary>
        /// Compares with InvariantCulture rather than ordinally; null Categories means the type has
        /// no category.
        /// </summary>
        public bool HasCategory(string category)
        {
            if (Categories == null) return false;

            for (int i = 0; i < Categories.Count; i++ )
            {
                if (string.Equals(Categories[i], category, StringComparison.InvariantCulture))
                    return true;
            }

            return false;
        }

        #region Equatable registration
        public override bool Equals(object obj)
        {
            return Equals(obj as ItemType);
        }

        public bool Equals(ItemType other)
        {
            return other != null &&
                    this.ItemIndex == other.ItemIndex;
        }

        public override int GetHashCode()
        {
            return 1696200282 + this.ItemIndex.GetHashCode();
        }

        public int CompareTo(ItemType other)
        {
            return this.ItemIndex.CompareTo(other.ItemIndex);
        }

        /// <summary>
        /// offset is matched against each requirement's Offset, and its negation moves the
        /// requirement box into newType's local space. With no explicit requirements, only a
        /// NeedsBase type facing a change at (0,-1,0) is checked: the new type must provide a thin
        /// slab spanning y 0.49 to 0.51, inset to 0.49 on x and z. Every other case passes.
        /// </summary>
        public bool SatisfiesAttachmentAfterChange(Welremex.Vector3Byte offset, ItemType newType)
        {
            if (this.AttachmentRequirements.Count == 0)
            {
                return !this.NeedsBase || !(offset == new Vector3Byte(0, -1, 0)) || newType.ProvidesAttachment(new BoundsPip(new UnityEngine.Vector3(-0.49f, 0.49f, -0.49f), new UnityEngine.Vector3(0.49f, 0.51f, 0.49f)));
            }

            for (int i = 0; i < this.AttachmentRequirements.Count; i++)
            {
                // Taken by ref so the struct is not copied. Only requirements whose Offset equals
                // the changed offset are tested, and every one of those must be met.
                ref AttachmentRequirementCollider requirement = ref this.AttachmentRequirements.GetAt(i);

                if(requirement.Offset == offset)
                {
                    var boundsPip = requirement.Box;

                    // Example: a requirement at offset (0,-1,0) with a box spanning y -0.51 to
                    // -0.49 shifts by (0,1,0) to y 0.49 to 0.51, which is the top of the block
                    // below in that block's own coordinates.
                    Vector3 Shift = new Vector3(-requirement.Offset.x, -requirement.Offset.y, -requirement.Offset.z);

                    boundsPip.Shift(Shift);

                    if (!newType.ProvidesAttachment(boundsPip))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// With no explicit providers, a solid type acts as a single provider filling its whole
        /// cell from -0.5 to 0.5, and a non-solid type provides nothing. Otherwise any one provider
        /// that accepts the box is enough.
        /// </summary>
        public bool ProvidesAttachment(BoundsPip boundsPip)
        {
            if (AttachmentProviders.Count == 0)
            {
                if (this.IsSolid)
                {
                    AttachmentProviderCollider collider = new AttachmentProviderCollider(new BoundsPip(new UnityEngine.Vector3(-0.5f, -0.5f, -0.5f), new UnityEngine.Vector3(0.5f, 0.5f, 0.5f)));
                    return collider.ProvidesAttachment(boundsPip);
                }
                return false;
            }

            for (int i = 0; i < this.AttachmentProviders.Count; i++)
            {
                if (this.AttachmentProviders.GetAt(i).ProvidesAttachment(boundsPip))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the smallest distance across providers, where each provider's distance is the
        /// largest per-axis gap between localHit and its box. Returns null for a non-solid type
        /// with no providers. Example: localHit (0.7, 0, 0) against the unit cell gives gaps of
        /// 0.2, 0 and 0, so the result is 0.2.
        /// </summary>
        public float? FurthestAxisDistanceToAttachment(Vector3 localHit)
        {
            float? closestDistance;

            if (AttachmentProviders.Count == 0)
            {
                if (this.IsSolid)
                {
                    AttachmentProviderCollider collider = new AttachmentProviderCollider(new BoundsPip(new UnityEngine.Vector3(-0.5f, -0.5f, -0.5f), new UnityEngine.Vector3(0.5f, 0.5f, 0.5f)));
                    return collider.FurthestAxisDistanceTo(localHit);
                }
                return null;
            }
            
            closestDistance = AttachmentProviders.GetAt(0).FurthestAxisDistanceTo(localHit);
            for (int i = 1; i < this.AttachmentProviders.Count; i++)
            {
                float distance = AttachmentProviders.GetAt(i).FurthestAxisDistanceTo(localHit);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                }
            }

            return closestDistance;
        }

        /// <summary>
        /// Reports the nearest provider hit. dist starts at float.MaxValue so the first hit always
        /// replaces it, and if it is still MaxValue at the end no provider was hit; with no
        /// providers and a non-solid type, dist is 0 and sideHit is None.
        /// </summary>
        public bool HitsAttachmentProvider(RayPip ray, out float dist, out VoxelSide sideHit)
        {
            if (AttachmentProviders.Count == 0)
            {
                if (this.IsSolid)
                {
                    AttachmentProviderCollider collider = new AttachmentProviderCollider(new BoundsPip(new UnityEngine.Vector3(-0.5f, -0.5f, -0.5f), new UnityEngine.Vector3(0.5f, 0.5f, 0.5f)));
                    return collider.Hits(ray, out dist, out sideHit);
                }
                dist = 0f;
                sideHit = VoxelSide.None;
                return false;
            }

            dist = float.MaxValue;
            sideHit = VoxelSide.None;
            for (int i = 0; i < this.AttachmentProviders.Count; i++)
            {
                float distance;
                VoxelSide side;
                if (this.AttachmentProviders.GetAt(i).Hits(ray, out distance, out side) && distance < dist)
                {
                    dist = distance;
                    sideHit = side;
                }
            }

            return dist != float.MaxValue;
        }

        public static bool operator ==(ItemType a, ItemType b)
        {
            return System.Object.ReferenceEquals(a, b);
        }
        public static bool operator !=(ItemType a, ItemType b)
        {
            return !System.Object.ReferenceEquals(a, b);
        }
        #endregion

        /// <summary>
        /// Parsed from min and max arrays of three numbers each; impactsPhysics and
        /// impactsPlayerSelection are read with true given as the default.
        /// </summary>
        public struct Collider
        {
            public BoundsPip Box;
            public bool ImpactsPhysics;
            public bool ImpactsPlayerSelection;

            public Collider(JObject obj)
            {
                JArray AMin = obj["min"] as JArray;
                JArray AMax = obj["max"] as JArray;
                this.Box = new BoundsPip (
                    new Vector3 (AMin [0].Value<float> (), AMin [1].Value<float> (), AMin [2].Value<float> ()),
                    new Vector3 (AMax [0].Value<float> (), AMax [1].Value<float> (), AMax [2].Value<float> ())
                ); 
                this.ImpactsPhysics = obj.GetAsOrDefault<bool>("impactsPhysics", true);
                this.ImpactsPlayerSelection = obj.GetAsOrDefault<bool>("impactsPlayerSelection", true);
            }

            public Collider(BoundsPip box, bool impactsPhysics, bool impactsPlayerSelection)
            {
                this.Box = box;
                this.ImpactsPhysics = impactsPhysics;
                this.ImpactsPlayerSelection = impactsPlayerSelection;
            }
        }

        public struct AttachmentRequirementCollider
        {
            public BoundsPip Box;
            public Vector3Byte Offset;

            public AttachmentRequirementCollider(JObject obj)
            {
                JArray AMin = obj["min"] as JArray;
                JArray AMax = obj["max"] as JArray;
                JArray AOffset = obj["offset"] as JArray;
                this.Box = new BoundsPip (
                    new Vector3 (AMin [0].Value<float> (), AMin [1].Value<float> (), AMin [2].Value<float> ()),
                    new Vector3 (AMax [0].Value<float> (), AMax [1].Value<float> (), AMax [2].Value<float> ())
                ); 
                // Each offset axis is read as sbyte, so negative neighbours such as (0,-1,0) can
                // be expressed.
                this.Offset = new Vector3Byte(AOffset[0].Value<sbyte>(), AOffset[1].Value<sbyte>(), AOffset[2].Value<sbyte>()); 
            }

            public AttachmentRequirementCollider(BoundsPip box, Vector3Byte offset)
            {
                this.Box = box;
                this.Offset = offset;
            }
        }

        public struct AttachmentProviderCollider
        {
            public BoundsPip Box;

            public AttachmentProviderCollider(JObject obj)
            {
                JArray AMin = obj["min"] as JArray;
                JArray AMax = obj["max"] as JArray;
                this.Box = new BoundsPip (
                    new Vector3 (AMin [0].Value<float> (), AMin [1].Value<float> (), AMin [2].Value<float> ()),
                    new Vector3 (AMax [0].Value<float> (), AMax [1].Value<float> (), AMax [2].Value<float> ())
                );
            }

            public AttachmentProviderCollider(BoundsPip box)
            {
                this.Box = box;
            }

            /// <summary>
            /// Accepts the query box only when this box fully contains it on exactly two axes and
            /// merely overlaps or touches it on the third. Example: the unit cell from -0.5 to 0.5
            /// against a query spanning x and z -0.49 to 0.49 and y 0.49 to 0.51 contains x and z,
            /// and overlaps y without containing it, so it passes. A query contained on all three
            /// axes counts 3 and fails.
            /// </summary>
            public bool ProvidesAttachment(BoundsPip boundsPip)
            {
                int axisOverlaps = 0;

                bool xEq = this.Box.Min.x <= boundsPip.Min.x && this.Box.Max.x >= boundsPip.Max.x;
                bool yEq = this.Box.Min.y <= boundsPip.Min.y && this.Box.Max.y >= boundsPip.Max.y;
                bool zEq = this.Box.Min.z <= boundsPip.Min.z && this.Box.Max.z >= boundsPip.Max.z;

                axisOverlaps += (xEq ? 1 : 0) + (yEq ? 1 : 0) + (zEq ? 1 : 0);
                
                if (axisOverlaps != 2) return false;

                if (!xEq) return this.Box.Min.x <= boundsPip.Max.x && this.Box.Max.x >= boundsPip.Min.x;
                if (!yEq) return this.Box.Min.y <= boundsPip.Max.y && this.Box.Max.y >= boundsPip.Min.y;
                if (!zEq) return this.Box.Min.z <= boundsPip.Max.z && this.Box.Max.z >= boundsPip.Min.z;
                
                return false;
            }

            /// <summary>
            /// On each axis the distance is 0 within the box range and otherwise the gap to the
            /// nearer face; the largest of the three distances is returned.
            /// </summary>
            public float FurthestAxisDistanceTo(Vector3 localHit)
            {
                float xDistance = localHit.x < this.Box.Min.x ? this.Box.Min.x - localHit.x : localHit.x > Box.Max.x ? localHit.x - Box.Max.x : 0;
                float yDistance = localHit.y < this.Box.Min.y ? this.Box.Min.y - localHit.y : localHit.y > Box.Max.y ? localHit.y - Box.Max.y : 0;
                float zDistance = localHit.z < this.Box.Min.z ? this.Box.Min.z - localHit.z : localHit.z > Box.Max.z ? localHit.z - Box.Max.z : 0;
                return Welremex.Math.Max(xDistance, yDistance, zDistance);
            }

            public bool Hits(RayPip ray, out float dist, out VoxelSide sideHit)
            {
                return this.Box.IntersectRay(ray, out dist, out sideHit);
            }
        }

        public struct Behaviour
        {
            public string Identifier;
            public JObject JSON;

            public Behaviour(JObject obj)
            {
                this.Identifier = obj.Value<string>("id");
                this.JSON = obj;
            }

            public Behaviour(string identifier)
            {
                this.Identifier = identifier;
                this.JSON = null;
            }
        }

        public class ItemMeshSettings
        {
            public string MeshPath;
            public int MeshFileID;
            public bool FlipXHandedness;
            public Matrix4x4 MeshRotation;
        }

        /// <summary>
        /// Null when no behaviours are set; SetCustomDataNode and SetBehaviours replace the array
        /// rather than merge into it.
        /// </summary>
        public Behaviour[] AttachedBehaviours;
        public AI.LandmarkType LandmarkType;
    }

    /// <summary>
    /// A drop entry that names its type as a string instead of an index; chance is read as a float
    /// and stored as a double.
    /// </summary>
    public struct ItemTypeRawDrops
    {
        public string type;
        public int amount;
        public double chance;

        public ItemTypeRawDrops(JObject node)
        {
            type = node.Value<string>("type");
            amount = node.Value<int>("amount");
            chance = node.Value<float>("chance");
        }

        public ItemTypeRawDrops(string type, int amount, double chance)
        {
            this.type = type;
            this.amount = amount;
            this.chance = chance;
        }
    }

	/// <summary>
	/// Keeps two dictionaries that RegisterUnchecked always updates together, so each name maps to
	/// one index and back again. MaxRegistered holds the largest index registered and keeps its
	/// value across Reset.
	/// </summary>
	public static class IndexLookup
	{
		#region Static members
		public static Dictionary<string, ushort> StringLookupTable = new Dictionary<string, ushort>();
		public static Dictionary<ushort, string> IndexLookupTable = new Dictionary<ushort, string>();

		/// <summary>
		/// Search start for GetOrGenerate; indexes below it are taken or have already been handed
		/// out.
		/// </summary>
		private static ushort firstUnusedIndex = 0;
		private static ushort maxRegistered;

		public static ushort MaxRegistered
		{
			get
			{
				return maxRegistered;
			}
		}

		public static void Reset()
		{
			StringLookupTable = new Dictionary<string, ushort>();
			IndexLookupTable = new Dictionary<ushort, string>();

			firstUnusedIndex = 0;

			// Index 0 is bound to air here, and Register refuses index 0, so it stays air until
			// the next Reset.
			RegisterUnchecked("air", 0);
		}

		/// <summary>
		/// Logs and throws ArgumentException for an unknown name; use TryGetIndex where a missing
		/// name is expected.
		/// </summary>
		public static ushort GetIndex(string name)
		{
			ushort index;
			if(StringLookupTable.TryGetValue(name, out index))
			{
				return index;
			}
			Log.WriteError("Could not find index of type {0}", name);
			throw new ArgumentException();
		}

		public static bool TryGetIndex(string name, out ushort index)
		{
			return StringLookupTable.TryGetValue(name, out index);
		}

		/// <summary>
		/// Falls back to the number as text, so an unnamed index 17 comes back as "17".
		/// </summary>
		public static string GetName(ushort index)
		{
			string name;
			
			if (IndexLookupTable.TryGetValue(index, out name)) return name;

            return index.ToString();
		}

		public static bool TryGetName(ushort index, out string name)
		{
			return IndexLookupTable.TryGetValue(index, out name); 
		}

		/// <summary>
		/// Assigns the lowest free index at or above firstUnusedIndex and records the new mapping
		/// in the world database. Example: with indexes 0 to 2 taken and firstUnusedIndex at 0, the
		/// loop stops at 3, the name gets index 3, and firstUnusedIndex becomes 4.
		/// </summary>
		public static ushort GetOrGenerate(string name)
		{
			ushort index;
			if(!StringLookupTable.TryGetValue(name, out index))
			{
				while (IndexLookupTable.ContainsKey (firstUnusedIndex))
					firstUnusedIndex++;

				index = firstUnusedIndex++;
				RegisterUnchecked(name, index);
				ServerManager.SaveManager.WorldDataBase.InsertItemMapping(name, index);
			}
			return index;
		}

		/// <summary>
		/// Index 0 is ignored without any log. A name or index that is already present logs an
		/// error and throws. preExisting true skips the database insert, as ReadTypesMapping uses
		/// for streamed mappings.
		/// </summary>
		public static void Register(string name, ushort index, bool preExisting)
		{
			if (index == 0) return;

			if(!StringLookupTable.ContainsKey(name) && !IndexLookupTable.ContainsKey(index))
			{
				RegisterUnchecked(name, index);
				if (!preExisting)
					ServerManager.SaveManager.WorldDataBase.InsertItemMapping (name, index);
			}
			else
			{
				Log.WriteError("Could not register index/name combo {0}:{1}, as one of them is already registered.", index, name);
				throw new ArgumentException("Already exists");
			}
		}

		/// <summary>
		/// Writes both directions without any checks, overwriting earlier entries for the same name
		/// or index.
		/// </summary>
		private static void RegisterUnchecked(string name, ushort index)
		{
			IndexLookup.StringLookupTable[name] = index;
			IndexLookup.IndexLookupTable[index] = name;
			maxRegistered = Welremex.Math.Max(index, maxRegistered);
		}
		#endregion
	}
	

	/// <summary>
	/// Bit flags, so a state can combine values; for example, Normal | Fen is 3.
	/// </summary>
	[Flags]
	public enum EFertileState : byte
	{
		Not = 0,
		Normal = 1,
		Fen = 2,
		Heath = 4
	}

	/// <summary>
	/// AsUntouchableSolid is fixed at 3, which leaves the value 2 unnamed.
	/// </summary>
	public enum EPathingImpact : byte
	{
		AsAir,
        AsSolid,
        AsUntouchableSolid = 3
    };

	/// <summary>
	/// One bit for each flag property on ItemType; the values must stay distinct powers of two for
	/// the set and clear logic there to work.
	/// </summary>
	[Flags]
	public enum ItemTypeFlags : ushort
	{
		None = 0,

		isDestructible = 1,
		isRotatable = 1 << 1,
		isSolid = 1 << 2,
		isPlaceable = 1 << 3,
		needsBase = 1 << 4,
		canBuildUpon = 1 << 5
	}
	#endregion
}
