/*
 * Links block positions to managed callbacks while keeping all per-position bookkeeping in native
 * dictionaries handled by Burst-compiled static methods. A delegate is registered once into a
 * managed list and named by its ushort index, where index 0 is reserved as invalid.
 * RegisterCallbackPosition stores a Registration under a fresh RegistrationID and adds a reference
 * for that delegate in one of the position's two slots; FreeRegistration removes the Registration
 * and drops the reference. TriggerCallbacks has GetCallbacks fill IDCache with the delegates that
 * still hold references at a position, then calls each managed delegate in turn.
 */
using System;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Welremex.Threading;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace BlockEntities
{
    public class EntityPositionCallbackManager : IDisposable
    {
        /// <summary>
        /// Delgates are stable references, Callbacks cannot be removed since structs are in the middle of the NativeData array.
        /// </summary>
        public StructList<OnNPCAt> Delegates;
        /// <summary>
        /// ClearMemory zero-fills the native struct before the constructor assigns
        /// NativeData.New().
        /// </summary>
        public UnsafeReference<NativeData, UnsafePersistentAllocator> Native = new UnsafeReference<NativeData, UnsafePersistentAllocator>(Unity.Collections.NativeArrayOptions.ClearMemory);

        public delegate void OnNPCAt(Vector3Int position, object context);

        public struct NativeData : IDisposable
        {
            /// <summary>
            /// This may break if any register calls are called from a callback. Current setup has that impossible.
            /// </summary>
            public UnsafeNativeList<DelegateID, UnsafePersistentAllocator> IDCache;
            /// <summary>
            /// Records where and for which delegate each registration was made, so FreeRegistration
            /// knows which slot to drop.
            /// </summary>
            public UnsafeNativeDictionary<RegistrationID, Registration, RegistrationIDHasher, UnsafePersistentAllocator> Registrations;
            /// <summary>
            /// One entry per position with registrations; each entry holds at most two distinct
            /// delegates.
            /// </summary>
            public UnsafeNativeDictionary<int3, PositionData, UnsafeInt3Hasher, UnsafePersistentAllocator> Positions;
            /// <summary>
            /// Next ID to try; it only grows, wrapping past uint.MaxValue to 0, which is then
            /// skipped.
            /// </summary>
            public RegistrationID NextID;

            public static NativeData New()
            {
                return new NativeData()
                {
                    NextID = new RegistrationID(1),
                    Registrations = new UnsafeNativeDictionary<RegistrationID, Registration, RegistrationIDHasher, UnsafePersistentAllocator>(16),
                    Positions = new UnsafeNativeDictionary<int3, PositionData, UnsafeInt3Hasher, UnsafePersistentAllocator>(16),
                    IDCache = new UnsafeNativeList<DelegateID, UnsafePersistentAllocator>(64),
                };
            }

            public void Dispose()
            {
                Registrations.Dispose();
                Positions.Dispose();
                IDCache.Dispose();
            }
        }

        /// <summary>
        /// Equality and hash both use the plain ID value.
        /// </summary>
        public struct RegistrationIDHasher : IUnsafeHashing<RegistrationID>, IUnsafeEquals<RegistrationID>
        {
            public bool Equals(ref RegistrationID a, ref RegistrationID b)
            {
                return a == b;
            }

            public int GetHashCode(ref RegistrationID key)
            {
                return key.ID.GetHashCode();
            }
        }
        
        /// <summary>
        /// Handle returned to callers for freeing; 0 is never issued.
        /// </summary>
        public struct RegistrationID : IEquatable<RegistrationID>
        {
            public uint ID;
            public RegistrationID(uint iD)
            {
                ID = iD;
            }
            
            public override bool Equals(object obj) {
                if (obj is RegistrationID id)
                {
                    return Equals(id);
                }

                return false;
            }

            public bool Equals(RegistrationID other)
            {
                return ID == other.ID;
            }

            public override int GetHashCode()
            {
                return ID.GetHashCode();
            }

            public static bool operator ==(RegistrationID left, RegistrationID right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(RegistrationID left, RegistrationID right)
            {
                return !(left == right);
            }
        }
        
        /// <summary>
        /// Index into Delegates; 0 is the reserved null entry and is also what RegisterDelegate
        /// returns on failure, hence IsValid is false for it.
        /// </summary>
        public struct DelegateID : IEquatable<DelegateID>
        {
            public ushort ID;
            public DelegateID(ushort iD)
            {
                ID = iD;
            }

            public bool IsValid => ID > 0;

            public override bool Equals(object obj) {
                if (obj is DelegateID id)
                {
                    return Equals(id);
                }

                return false;
            }

            public bool Equals(DelegateID other)
            {
                return ID == other.ID;
            }

            public override int GetHashCode()
            {
                return ID.GetHashCode();
            }

            public static bool operator ==(DelegateID left, DelegateID right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(DelegateID left, DelegateID right)
            {
                return !(left == right);
            }
        }

        /// <summary>
        /// A register call
        /// </summary>
        public struct Registration
        {
            public int3 Position;
            public DelegateID DelegateID;
        }

        /// <summary>
        /// Slot 2 is empty when its count is 0; FreeRegistration moves slot 2 down into slot 1 when
        /// slot 1 drains, or removes the entry if both are empty, so a stored entry always has slot
        /// 1 in use.
        /// </summary>
        public struct PositionData
        {
            public short Delegate1References;
            public DelegateID Delegate1ID;
            
            public short Delegate2References;
            public DelegateID Delegate2ID;
        }


        public EntityPositionCallbackManager()
        {
            //Reserve 0 for null, the first registration is on 1.
            Delegates = new StructList<OnNPCAt>(5);
            // Occupies index 0 so the first real delegate gets ID 1.
            Delegates.Add(null);
            Native.GetRef() = NativeData.New();
        }


        public void TriggerCallbacks(Vector3Int position, object context)
        {
            // Converted to the int3 key used by the native dictionary.
            int3 pos = position;
            
            ref NativeData data = ref Native.GetRef();
            Bursted.GetCallbacks(ref data, in pos);
            for (int i = 0; i < data.IDCache.Count; i++)
            {
                // Each cached ID indexes straight into the managed delegate list.
                Delegates.GetAt(data.IDCache.GetRef(i).ID)(position, context);
            }
        }

        public DelegateID RegisterDelegate(OnNPCAt dlg)
        {
            //we don't care about race conditions, as the top level list is readonly during simulation.
            //Bursted code doesn't see the dlg values anyway
            if (Delegates.Count >= ushort.MaxValue)
            {
                Log.WriteError("Exhausted EntityPositionCallbackManager DelegateID values!");
                // The default ID has value 0, which IsValid reports as invalid.
                return new DelegateID();
            }
            // The ID is the index the delegate will sit at after the Add below.
            var id = new DelegateID((ushort)Delegates.Count);
            Delegates.Add(dlg);
            return id;
        }

        public RegistrationID RegisterCallbackPosition(int3 position, DelegateID id)
        {
            var reg = new Registration()
            {
                DelegateID = id,
                Position = position,
            };

            // The RegistrationID is issued before the slot is claimed, so it is returned and
            // stored even when the slot fails; freeing it later finds no matching slot and leaves
            // the position data untouched.
            Bursted.RegisterCallback(ref Native.GetRef(), in  reg, out var regID);
            Bursted.TryRegisterPosition(ref Native.GetRef(), in reg, out var success);
            
            if (!success)
            {
                Log.WriteWarning("Failed to register EntityPositionCallback; probably already have 2 other delegateIDs for the position. Or maybe short.maxvalue refs");
            }
            return regID;
        }

        public void FreeRegistration(RegistrationID id)
        {
            // Freeing an unknown or already freed ID does nothing.
            Bursted.FreeRegistration(ref Native.GetRef(), in id);
        }

        public void Dispose()
        {
            // The inner containers are disposed through the reference before the memory that holds
            // them is freed.
            Native.GetRef().Dispose();
            Native.Dispose();
        }

        [BurstCompile]
        public static class Bursted
        {
            [BurstCompile] public static void GetCallbacks(ref NativeData data, in int3 position)
            {
                // Cleared on each call so the cache holds only this position's results, slot 1
                // first, then slot 2.
                data.IDCache.Clear();
                //position data all inserted as persistent in registration., clears of this data are done first internally
                if (data.Positions.TryGetValue(position, out var posData))
                {
                    if (posData.Delegate1References > 0)
                    {
                        data.IDCache.Add(posData.Delegate1ID);
                    }

                    if (posData.Delegate2References > 0)
                    {
                        data.IDCache.Add(posData.Delegate2ID);
                    }
                }
            }

            [BurstCompile] public static void FreeRegistration(ref NativeData data, in RegistrationID registrationID)
            {
                if (!data.Registrations.TryGetValue(registrationID, out var registration))
                {
                    return;
                }
                // The registration is removed before the position lookup, so its ID is released
                // even if no position entry is found.
                data.Registrations.RemoveNoReturn(registrationID);

                //This can throw a warning, so let's be sure that it is properly registered.
                if (!data.Positions.TryFindInternalEntryIndex(registration.Position, out var index))
                {
                    return;
                }
                
                ref PositionData posData = ref data.Positions.GetInternalValueRef(index);

                // The slot is chosen by delegate ID; the RegistrationID itself is not stored per
                // position.
                if (posData.Delegate1ID == registration.DelegateID)
                {
                    //remove ref, Value1 is empty.
                    if (posData.Delegate1References <= 1)
                    {                        
                        //move data down for safety
                        if (posData.Delegate2References > 0)
                        {
                            // Example: slot 1 = A with 1 ref, slot 2 = B with 3 refs; freeing A
                            // leaves slot 1 = B with 3 refs and slot 2 empty.
                            posData = new PositionData()
                            {
                                Delegate1ID = posData.Delegate2ID,
                                Delegate1References = posData.Delegate2References,
                                
                                Delegate2References = 0,
                                Delegate2ID = new DelegateID(),
                            };
                        }
                        else
                        {
                            // The last reference at this position is gone, so the whole entry is
                            // dropped.
                            data.Positions.RemoveNoReturn(registration.Position);
                        }
                    }
                    else
                    {
                        posData.Delegate1References--;
                    }
                }
                else if (posData.Delegate2ID == registration.DelegateID)
                {
                    if (posData.Delegate2References <= 1)
                    {
                        posData.Delegate2References = 0;
                        posData.Delegate2ID = new DelegateID();
                    }
                    else
                    {
                        posData.Delegate2References--;
                    }
                }
            }

            [BurstCompile] public static void RegisterCallback(ref NativeData data, in Registration registration, out RegistrationID id)
            {
                //get ID
                do {
                    // Takes the current counter and advances it; the loop retries on ID 0 and on
                    // IDs still held in Registrations, e.g. with NextID at uint.MaxValue this call
                    // returns uint.MaxValue and the next skips 0 and returns 1.
                    id = data.NextID;
                    //wrapping
                    data.NextID.ID++;
                } while (
                    //don't use 0
                    id.ID == 0
                    //don't overwrite existing values;
                    ||
                    !data.Registrations.TryInsert(id, registration));
            }

            [BurstCompile] public static void TryRegisterPosition(ref NativeData data, in Registration registration,
                out bool success)
            {
                // An existing entry is edited in place through a ref to its stored value.
                if (data.Positions.TryFindInternalEntryIndex(registration.Position, out var index))
                {
                    ref var posData = ref data.Positions.GetInternalValueRef(index);

                    if (posData.Delegate1ID == registration.DelegateID)
                    {
                        //unlikely to ever happen, as that is the count of different delegate instances.
                        if (posData.Delegate1References == short.MaxValue)
                        {
                            success = false;
                            return;
                        }
                        posData.Delegate1References++;
                        success = true;
                    }
                    else if (posData.Delegate2ID == registration.DelegateID)
                    {
                        if (posData.Delegate2References == short.MaxValue)
                        {
                            success = false;
                            return;
                        }
                        posData.Delegate2References++;
                        success = true;
                    }
                    else
                    {
                        // A new delegate can take slot 2 only while it is empty; a third distinct
                        // delegate at the same position is refused.
                        if (posData.Delegate2References == 0)
                        {
                            posData.Delegate2References = 1;
                            posData.Delegate2ID = registration.DelegateID;
                            success = true;
                        }
                        else
                        {
                            success = false;
                        }
                    }
                    return;
                }

                // First registration at this position: the new entry starts with slot 1 holding
                // this delegate once and slot 2 empty.
                data.Positions.Insert(registration.Position,
                    new PositionData()
                    {
                        Delegate1References = 1,
                        Delegate1ID = registration.DelegateID,
                    });
                success = true;
                return;
            }
        }
    }
}
