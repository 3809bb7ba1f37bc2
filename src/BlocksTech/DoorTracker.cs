/*
 * Tracks door blocks and switches them between an open and a closed block variant, closing them
 * again after a delay. The constructor reads every item type with "door" behaviour data and builds
 * a ten-entry variant array per door, mapping each variant to its settings. Each door block gets a
 * DoorInstance entity that is stored in Doors and registered for a position callback, so NPCs and
 * zombies reaching the spot open it. Player right-clicks go through the nested Callbacks class.
 * Instances save their manual flag and colony id, and OnLoadedWithDataPosition rebuilds them from
 * those bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;

namespace BlockEntities.Implementations.Door
{
    [BlockEntityAutoLoader]
    public class DoorTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {

        /// <summary>
        /// Settings for one door family, copied by value into every instance and into DoorTypes
        /// under each of its ten variants.
        /// </summary>
        public struct DoorType
        {
            /// <summary>
            /// Indices 0-4 hold the type with door behaviour and its four rotations, which is the
            /// open state. Indices 5-9 hold the configured closed type in the same rotation order,
            /// so adding or subtracting 5 switches state and keeps the rotation. For example, index
            /// 2 (open, XMinus) pairs with index 7 (closed, XMinus).
            /// </summary>
            public ItemTypes.ItemType[] Types;
            public AudioManager.AudioClipIndex? OnOpenClip;
            public AudioManager.AudioClipIndex? OnCloseClip;
            /// <summary>
            /// Comes from "autoclose" and defaults to 10; CalculateCloseTime reads it as seconds.
            /// </summary>
            public float AutoCloseTime;
            public bool IsPlayerUsable;
            /// <summary>
            /// Checked by the position callback for both NPC and zombie entries.
            /// </summary>
            public bool IsNPCUsable;
        }

        /// <summary>
        /// Block entity for one placed door, holding which variant is in the world and when to
        /// auto-close it.
        /// </summary>
        public class DoorInstance : IBlockEntityUpdatable, IBlockEntity, IBlockEntitySerializable, IBlockEntityKeepLoaded
        {
            public Colony OwnerColony;
            public DoorType Type;
            /// <summary>
            /// Passed as the expected old type to TryChangeBlock, so it must match the world for a
            /// change to succeed; on a mismatch it is re-read from the world.
            /// </summary>
            public ItemTypes.ItemType WorldType;
            /// <summary>
            /// Null while no auto-close is pending.
            /// </summary>
            public ServerTimeStamp? CloseTime;
            /// <summary>
            /// Set when a player opens the door, cleared when a player closes it. While set, no
            /// auto-close is scheduled and NPC entries are ignored.
            /// </summary>
            public bool IsManuallyOpened;
            /// <summary>
            /// Handle returned by RegisterDoor; UnregisterDoor requires it to be non-null.
            /// </summary>
            public EntityPositionCallbackManager.RegistrationID? CallbackRegistrationID;

            public DoorInstance(Colony Owner, DoorType doorType, ItemTypes.ItemType activeType, bool isManuallyOpened)
            {
                this.OwnerColony = Owner;
                this.Type = doorType;
                this.WorldType = activeType;
                this.IsManuallyOpened = isManuallyOpened;
            }

            /// <summary>
            /// With no pending close, the first update is a random 500-1500 after now, which
            /// spreads out doors loaded together.
            /// </summary>
            public ServerTimeStamp GetFirstUpdate()
            {
                if (CloseTime.HasValue)
                    return CloseTime.Value;

                int timeToClose = Welremex.Random.Next(500, 1500);
                return ServerTimeStamp.Now.Add(timeToClose);
            }

            /// <summary>
            /// Only open, non-manual doors whose variant is in Types get a close time; otherwise
            /// CloseTime keeps its earlier value.
            /// </summary>
            public void CalculateCloseTime()
            {
                if (IsManuallyOpened)
                    return;

                if (!Type.Types.ContainsByReference(WorldType, out int typeIndex))
                    return;

                // Indices 5-9 are closed variants, so there is nothing to close.
                if (typeIndex >= 5)
                    return;

                // The delay is AutoCloseTime scaled by a random 0.9-1.1, so the default 10 gives 9
                // to 11 seconds.
                CloseTime = ServerTimeStamp.Now.Add(ServerTimeSpan.FromSeconds(Type.AutoCloseTime * Welremex.Random.NextFloat(0.9f, 1.1f)));
            }

            /// <summary>
            /// Runs on a schedule until the door closes. Each run either waits for CloseTime, swaps
            /// the open variant for its closed partner, or resyncs with a different block found in
            /// the world.
            /// </summary>
            public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
            {
                nextUpdate = default;
                // A manual open cancels any pending close and stops updates; a later NPC entry or
                // player close has to restart them.
                if (IsManuallyOpened)
                {
                    CloseTime = null;
                    return EUpdatableBlockEntityResult.StopUpdating;
                }

                // Covers loaded doors that had no close time yet; a door that is already closed
                // gets none and stops.
                if (!CloseTime.HasValue)
                {
                    CalculateCloseTime();
                    if (!CloseTime.HasValue)
                        return EUpdatableBlockEntityResult.StopUpdating;
                }

                ServerTimeStamp closeTime = CloseTime.Value;

                // Not due yet, so the next update is set to exactly the close time.
                if (!closeTime.IsPassed)
                {
                    nextUpdate = closeTime;
                    return EUpdatableBlockEntityResult.KeepUpdating;
                }

                CloseTime = null;

                ItemTypes.ItemType newType = null;
                // Index 3 (open, ZPlus) becomes index 8 (closed, ZPlus).
                if (Type.Types.ContainsByReference(WorldType, out int typeIndex) && typeIndex < 5)
                {
                    newType = Type.Types[typeIndex + 5];
                }

                if (newType == null)
                    return EUpdatableBlockEntityResult.StopUpdating;

                BlockChangeRequestOrigin origin = default;
                if (OwnerColony != null)
                    origin = new BlockChangeRequestOrigin(OwnerColony);

                EServerChangeBlockResult result = ServerManager.TryChangeBlock(blockPosition, WorldType, newType, origin);
                // Any result other than UnexpectedOldType counts as the block having changed, and
                // the door goes idle until something opens it.
                if (result != EServerChangeBlockResult.UnexpectedOldType)
                {
                    WorldType = newType;

                    if (Type.OnCloseClip.HasValue)
                        AudioManager.SendAudio(blockPosition.Vector, Type.OnCloseClip.Value);

                    return EUpdatableBlockEntityResult.StopUpdating;
                }


                // The world held something other than WorldType. If the block there is no longer a
                // door, or the tracker or chunk type can't be read, the instance drops out of
                // Doors and stops being tracked.
                if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out DoorTracker tracker) ||
                    !chunk.TryGetTypeAt(blockPosition.ToChunkLocal(), out ItemTypes.ItemType now) ||
                    !tracker.IsDoor(now, out DoorType nowType))
                {
                    tracker?.Doors.Remove(blockPosition);
                    return EUpdatableBlockEntityResult.StopTracking;
                }

                // The block is still a door variant, possibly of another family, so the instance
                // adopts it and retries in 200.
                WorldType = now;
                Type = nowType;

                nextUpdate = ServerTimeStamp.Now.Add(200);
                return EUpdatableBlockEntityResult.KeepUpdating;
            }

            /// <summary>
            /// Called from the position callback when an NPC or zombie reaches the door. A closed
            /// door opens with the given origin, and an open door has its close time pushed back.
            /// </summary>
            public void onNPCEntry(BlockChangeRequestOrigin doorOpenOrigin, Vector3Int blockPosition)
            {
                if (IsManuallyOpened)
                    return;
                if (!Type.Types.ContainsByReference(WorldType, out int typeIndex))
                    return;

                // Named closing, but true when the current variant is a closed one (index 5-9),
                // which is then swapped for its open partner.
                bool closing = typeIndex >= 5;
                ItemTypes.ItemType newType;
                if (closing)
                    newType = Type.Types[typeIndex - 5];
                else
                    newType = Type.Types[typeIndex + 5];

                // An open door keeps its block, and the code only reschedules below.
                if (closing)
                {
                    EServerChangeBlockResult result = ServerManager.TryChangeBlock(blockPosition, WorldType, newType, doorOpenOrigin);
                    if (result != EServerChangeBlockResult.UnexpectedOldType)
                    {
                        if (Type.OnOpenClip.HasValue)
                            AudioManager.SendAudio(blockPosition.Vector, Type.OnOpenClip.Value);

                        WorldType = newType;
                    }
                    else
                    {
                        // On a type mismatch the instance resyncs to the actual door block and
                        // skips scheduling, leaving the next update to set things right.
                        if (!World.TryGetTypeAt(blockPosition, out ItemTypes.ItemType current))
                            return;

                        if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out DoorTracker tracker))
                            return;

                        if (!tracker.IsDoor(current, out DoorType doorType))
                            return;

                        WorldType = current;
                        Type = doorType;
                        return;
                    }
                }

                // CalculateCloseTime overwrites any pending time, so repeated entries keep pushing
                // the close back. Updates are restarted only when none was pending, because a
                // pending close means the update loop is still running.
                bool isScheduled = CloseTime.HasValue;
                CalculateCloseTime();
                if (!isScheduled && World.TryGetChunk(blockPosition.ToChunk(), out Chunk chunk) && chunk.TryGetEntities(out BlockEntityTracker.EntityChunk entities))
                    entities.RestartUpdating(blockPosition, this);
            }

            /// <summary>
            /// Toggles the door for a player: open becomes closed and ends manual mode, and closed
            /// becomes open in manual mode, so it stays open.
            /// </summary>
            public void OnClicked(Players.Player player, Vector3Int blockPosition)
            {
                if (!Type.Types.ContainsByReference(WorldType, out int typeIndex))
                    return;

                ItemTypes.ItemType newType;
                bool closing;
                // Here closing means the door is currently open (index 0-4) and is about to be
                // closed.
                if (closing = typeIndex < 5)
                {
                    newType = Type.Types[typeIndex + 5];
                    IsManuallyOpened = false;
                }
                else
                {
                    newType = Type.Types[typeIndex - 5];
                    IsManuallyOpened = true;
                }

                // The player is passed as the change origin, unlike automatic closes, which use
                // the owning colony.
                EServerChangeBlockResult result = ServerManager.TryChangeBlock(blockPosition, WorldType, newType, player);
                if (result != EServerChangeBlockResult.UnexpectedOldType)
                {
                    WorldType = newType;
                    if (closing)
                    {
                        if (Type.OnCloseClip.HasValue)
                            AudioManager.SendAudio(blockPosition.Vector, Type.OnCloseClip.Value);
                    }
                    else
                    {
                        if (Type.OnOpenClip.HasValue)
                            AudioManager.SendAudio(blockPosition.Vector, Type.OnOpenClip.Value);
                    }
                }
                else
                {
                    // Same resync as in onNPCEntry: the instance takes the real block type when it
                    // is still a door.
                    if (!World.TryGetTypeAt(blockPosition, out ItemTypes.ItemType current))
                        return;

                    if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out DoorTracker tracker))
                        return;

                    if (!tracker.IsDoor(current, out DoorType type))
                        return;

                    WorldType = current;
                    Type = type;
                    return;
                }
            }

            /// <summary>
            /// Asks to keep the door's chunk loaded so pending auto-closes can still run.
            /// </summary>
            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            /// <summary>
            /// Writes a bool and then a variable int with the colony id or -1.
            /// OnLoadedWithDataPosition reads them back in that order, and LoadChunkOnStartup makes
            /// doors load at startup.
            /// </summary>
            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.Write(IsManuallyOpened);
                if (OwnerColony == null)
                    builder.WriteVariable(-1);
                else
                    builder.WriteVariable(OwnerColony.ColonyID.Value);

                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }

        /// <summary>
        /// One entry per door family, in the order found while scanning item types.
        /// </summary>
        public DoorType[] Types { get; }

        /// <summary>
        /// Maps every one of the ten variants of each family to that family's settings; it is also
        /// the set of types registered for block change callbacks.
        /// </summary>
        public Dictionary<ItemTypes.ItemType, DoorType> DoorTypes { get; }

        /// <summary>
        /// Door instances by world position, looked up by the position callback to find the door an
        /// entity reached.
        /// </summary>
        public Dictionary<Vector3Int, DoorInstance> Doors = new Dictionary<Vector3Int, DoorInstance>();

        /// <summary>
        /// The single delegate shared by all door positions; each door only registers its position
        /// against it.
        /// </summary>
        public EntityPositionCallbackManager.DelegateID DoorPositionCallbackID;

        /// <summary>
        /// Builds the door families from item type behaviour data and registers the shared
        /// entity-position delegate.
        /// </summary>
        public DoorTracker()
        {

            List<DoorType> doorTypes = new List<DoorType>();

            HashSet<ItemTypes.ItemType> visited = new HashSet<ItemTypes.ItemType>();

            foreach ((ItemTypes.ItemType type, JObject behaviour) in ItemTypes._TypeByUShort.Select(pair =>
            {
                pair.Value.HasBehaviour("door", out JObject data);
                return (pair.Value, data);
            }).Where(pair => pair.Item2 != null))
            {
                ItemTypes.ItemType parsedType = type;

                // A non-rotatable variant with door behaviour falls back to its rotatable parent.
                // If there is no such parent, the type is skipped with a warning.
                if (!parsedType.IsRotatable)
                {
                    if (parsedType.ParentItemType != null && parsedType.ParentItemType.IsRotatable)
                    {
                        parsedType = parsedType.ParentItemType;
                    }
                    else
                    {
                        Log.WriteWarning($"Type {parsedType.Name} has door behaviour, but is not rotatable. Unsupported");
                        continue;
                    }
                }

                // Several variants can resolve to the same parent, so each parent is built only
                // once.
                if (!visited.Add(parsedType))
                    continue;
                // Both usability flags default to true when missing.
                bool npcUsable = behaviour.GetAsOrDefault("npcUsable", true);
                bool playerUsable = behaviour.GetAsOrDefault("playerUsable", true);

                float autoclose = behaviour.GetAsOrDefault("autoclose", 10f);

                string closedType = behaviour.GetAsOrDefault<string>("closedType", null);

                // The closed type is required and must resolve to a known item type; otherwise the
                // family is skipped.
                if (closedType == null || !ItemTypes.TryGetType(closedType, out ItemTypes.ItemType parsedOpenType))
                {
                    Log.WriteWarning($"Type {parsedType.Name} has door behaviour, but no valid closed type is configured");
                    continue;
                }

                if (!parsedOpenType.IsRotatable)
                {
                    Log.WriteWarning($"Type {parsedType.Name} has door behaviour, but closed type isn't rotatable");
                    continue;
                }

                // The order of these entries defines the index scheme that every method relies on.
                DoorType doorType = new DoorType()
                {
                    Types = new ItemTypes.ItemType[] {
                        parsedType,
                        ItemTypes.GetType(parsedType.RotatedXPlus),
                        ItemTypes.GetType(parsedType.RotatedXMinus),
                        ItemTypes.GetType(parsedType.RotatedZPlus),
                        ItemTypes.GetType(parsedType.RotatedZMinus),

                        parsedOpenType,
                        ItemTypes.GetType(parsedOpenType.RotatedXPlus),
                        ItemTypes.GetType(parsedOpenType.RotatedXMinus),
                        ItemTypes.GetType(parsedOpenType.RotatedZPlus),
                        ItemTypes.GetType(parsedOpenType.RotatedZMinus)
                    },
                    AutoCloseTime = autoclose,
                    IsNPCUsable = npcUsable,
                    IsPlayerUsable = playerUsable
                };
                // A clip name that can't be resolved only logs a warning and leaves that sound
                // unset.
                if (behaviour.ContainsKey("onCloseClip"))
                {
                    string clip = behaviour.Value<string>("onCloseClip");
                    if (AudioManager.TryGetIndex(clip, out var index))
                    {
                        doorType.OnCloseClip = index;
                    }
                    else
                    {
                        Log.WriteWarning($"Door has onCloseClip {clip} but couldn't find that clip collection");
                    }
                }
                if (behaviour.ContainsKey("onOpenClip"))
                {
                    string clip = behaviour.Value<string>("onOpenClip");
                    if (AudioManager.TryGetIndex(clip, out var index))
                    {
                        doorType.OnOpenClip = index;
                    }
                    else
                    {
                        Log.WriteWarning($"Door has onOpenClip {clip} but couldn't find that clip collection");
                    }
                }

                doorTypes.Add(doorType);
            }
            Types = doorTypes.ToArray();
            // ToDictionary throws if any item type appears twice across all families, such as a
            // closed type shared by two doors.
            DoorTypes = doorTypes.SelectMany(door => door.Types.Select(type => (type, door)))
                                .ToDictionary(pair => pair.type, pair => pair.door);

            // NPCs open doors with their colony as origin. Zombies use their original goal, or a
            // default origin when they have none.
            DoorPositionCallbackID = ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.RegisterDelegate(
                (pos, entity) =>
                {
                    if (entity is NPC.NPCBase npc)
                    {
                        if (Doors.TryGetValue(pos, out DoorInstance door) && door.Type.IsNPCUsable)
                            door.onNPCEntry(new BlockChangeRequestOrigin(npc.Colony), pos);
                        return;
                    }
                    else if (entity is Monsters.Zombie zombie)
                    {
                        if (Doors.TryGetValue(pos, out DoorInstance door) && door.Type.IsNPCUsable)
                        {
                            BlockChangeRequestOrigin origin = zombie.OriginalGoal != null ? new BlockChangeRequestOrigin(zombie.OriginalGoal) : default(BlockChangeRequestOrigin);
                            door.onNPCEntry(origin, pos);
                        }
                    }
                }
                );
        }

        /// <summary>
        /// Overwrites any instance already stored at the position and saves the callback handle on
        /// the door.
        /// </summary>
        public void RegisterDoor(Vector3Int position, DoorInstance door)
        {
            Doors[position] = door;

            door.CallbackRegistrationID = ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.RegisterCallbackPosition(position, DoorPositionCallbackID);
        }

        /// <summary>
        /// Frees the registration through CallbackRegistrationID.Value, so the door must have been
        /// registered first.
        /// </summary>
        public void UnregisterDoor(Vector3Int position, DoorInstance door)
        {
            Doors.Remove(position);
            ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.FreeRegistration(door.CallbackRegistrationID.Value);
            door.CallbackRegistrationID = null;
        }

        public bool IsDoor(ItemTypes.ItemType type, out DoorType result) => DoorTypes.TryGetValue(type, out result);
        /// <summary>
        /// Converts the numeric type id to its item type and checks it the same way.
        /// </summary>
        public bool IsDoor(ushort type, out DoorType result) => IsDoor(ItemTypes.GetType(type), out result);
        /// <summary>
        /// Every variant of every family, so swaps between open and closed also trigger
        /// OnChangedWithType.
        /// </summary>
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => DoorTypes.Keys;

        /// <summary>
        /// Keeps door instances in step with block changes. A door-to-door swap updates the
        /// existing instance, removing a door unregisters it, and placing one creates and registers
        /// a new instance.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            bool wasDoor = IsDoor(typeOld, out DoorType door);
            bool isDoor = IsDoor(typeNew, out DoorType openDoor);

            // Covers open/close swaps and rotations. If no instance exists here, none is created.
            if (wasDoor && isDoor)
            {
                if (chunk.TryGetEntities(out BlockEntityTracker.EntityChunk instances) && instances.TryGet(blockPosition.ToChunkLocal(), out DoorInstance instance))
                {
                    instance.WorldType = typeNew;
                    instance.Type = openDoor;
                }

                return;
            }
            if (wasDoor && chunk.TryGetEntities(out BlockEntityTracker.EntityChunk entities) && entities.TryGet(blockPosition.ToChunkLocal(), out DoorInstance old))
            {
                this.UnregisterDoor(blockPosition, old);
                entities.Remove(blockPosition);
            }

            // The new instance's owner comes from the change origin, or is null if it doesn't
            // resolve to a colony; it starts not manually opened.
            if (isDoor)
            {
                if (!requestOrigin.TryResolveToColony(out Colony colony))
                    colony = null;

                DoorInstance instance = new DoorInstance(colony, openDoor, typeNew, false);
                this.RegisterDoor(blockPosition, instance);
                chunk.GetOrAllocateEntities().Add(blockPosition, instance);
            }
        }

        /// <summary>
        /// Mod callbacks for player clicks on doors and for block placement on top of doors.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnTryChangeBlock
        {
            /// <summary>
            /// Fetched lazily on the first handled click and reused after that.
            /// </summary>
            private DoorTracker tracker;
            public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
            {
                // Only a completed right-click on a block gets through; held buttons and other
                // hits are ignored.
                if (click.IsHoldingButton || click.ClickType != PlayerClickedData.EClickType.Right || click.HitType != PlayerClickedData.EHitType.Block)
                    return;

                if (tracker == null)
                {
                    if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker))
                        return;
                }
                PlayerClickedData.VoxelHit voxel = click.GetVoxelHit();

                if (!tracker.IsDoor(voxel.TypeHit, out var type))
                    return;

                if (!type.IsPlayerUsable)
                    return;

                // A door block without an instance gets one on first click, owned by the player's
                // active colony or by none.
                if (!World.TryGetEntity<DoorInstance>(voxel.BlockHit, out var door))
                {
                    if (player.ActiveColony != null)
                    {
                        door = new DoorInstance(player.ActiveColony, type, ItemTypes.GetType(voxel.TypeHit), false);
                        tracker.RegisterDoor(voxel.BlockHit, door);
                        World.TryGetChunk(voxel.BlockHit.ToChunk(), out var chunk);
                        chunk.GetOrAllocateEntities().Add(voxel.BlockHit, door);
                    }
                    else
                    {
                        door = new DoorInstance(null, type, ItemTypes.GetType(voxel.TypeHit), false);
                        tracker.RegisterDoor(voxel.BlockHit, door);
                        World.TryGetChunk(voxel.BlockHit.ToChunk(), out var chunk);
                        chunk.GetOrAllocateEntities().Add(voxel.BlockHit, door);
                    }
                }
                // Runs for both existing and newly created instances.
                door.OnClicked(player, voxel.BlockHit);
            }

            /// <summary>
            /// Cancels colony-origin server requests that would place a non-air block directly
            /// above a door.
            /// </summary>
            public void OnTryChangeBlock(ModLoader.OnTryChangeBlockData data)
            {
                if (data.CallbackOrigin != ModLoader.OnTryChangeBlockData.ECallbackOrigin.Server)
                    return;

                if (data.RequestOrigin.Type != BlockChangeRequestOrigin.EType.Colony)
                    return;

                if (data.TypeNew == BlockTypes.BuiltinBlocks.Types.air)
                    return;

                if (data.CallbackState != ModLoader.OnTryChangeBlockData.ECallbackState.Default)
                    return;

                // The offset (0, -1, 0) checks the block below the target, so a door there blocks
                // the placement.
                if (World.TryGetEntity<DoorInstance>(data.Position.Add(0, -1, 0), out var door))
                {
                    data.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled;
                }
            }
        }

        /// <summary>
        /// Rebuilds a door saved by SerializeToBytes, but only if the stored type is still a known
        /// door variant.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {

            if (reader == null)
                return;

            if (!ItemTypes.TryGetType(type, out ItemTypes.ItemType parsedType))
                return;


            if (!IsDoor(parsedType, out DoorType door))
                return;

            // Reads the fields in the order they were written: manual flag first, then colony id.
            bool manuallyOpened = reader.ReadBool();

            Colony colony;
            int colonyID = reader.ReadVariableInt();
            // An id of -1 means no owner. An id that no longer resolves to a colony drops the door
            // entirely, without an instance or registration.
            if (colonyID == -1)
                colony = null;
            else if (!ServerManager.ColonyTracker.TryGet(new ColonyID(colonyID), out colony))
                return;

            DoorInstance instance = new DoorInstance(colony, door, parsedType, manuallyOpened);

            RegisterDoor(blockPosition, instance);

            chunk.GetOrAllocateEntities().Add(blockPosition, instance);

        }
    }
}
