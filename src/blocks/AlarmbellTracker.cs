/*
 * Turns item types that carry an "alarmbell" behaviour into bell block entities. A bell plays a
 * sound when a monster is found at its block or when a player right-clicks it, then stays silent
 * for a cooldown set per type. The tracker builds its type table once and creates an
 * AlarmbellInstance whenever a bell block is placed or loaded from saved data. Each instance polls
 * on its own schedule through OnEntityUpdate, and ManualTrigger is the single place that plays the
 * clip and restarts the cooldown. Saved data is the remaining cooldown in milliseconds, which
 * loading caps at the type's cooldown length.
 */
using static ModLoader;
using Newtonsoft.Json.Linq;
using Welremex;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class AlarmbellTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        public AlarmbellTracker.AlarmbellType[] Types { get; }
        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get
            {
                return Types.Select(box => box.Type);
            }
        }

        public AlarmbellTracker()
        {
            // Scans every registered item type and keeps only those with an "alarmbell" behaviour
            // object. A type whose clip name does not resolve through AudioManager.TryGetIndex is
            // dropped, and a missing "cooldown" key defaults to 30 seconds.
            Types = ItemTypes._TypeByUShort
                .Select(pair =>
                {
                    pair.Value.HasBehaviour("alarmbell", out JObject alarmBellJobObject);
                    return (pair.Value, alarmBellJobObject);
                })
                .Where(pair => pair.Item2 != null)
                .Select(pair =>
                {
                    if(AudioManager.TryGetIndex(pair.Item2.GetAsOrDefault("clip", "DOESNTEXIST"), out var clipIndex))
                    {
                        return (AlarmbellType?)new AlarmbellType()
                        {
                            Clip = clipIndex,
                            Type = pair.Item1,
                            CooldownSeconds = pair.Item2.GetAsOrDefault("cooldown", 30f),
                        };
                    }
                    return null;
                })
                .Where(type => type.HasValue)
                .Select(type => type.Value)
                .ToArray();
        }

        /// <summary>
        /// Linear scan by item type reference; result is default when no bell matches. The ushort
        /// overload below does the same by ItemIndex for the load path, which only has the raw type
        /// index.
        /// </summary>
        public bool IsAlarmBell(ItemTypes.ItemType type, out AlarmbellType result)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type == type)
                {
                    result = Types[i];
                    return true;
                }
            }
            result = default;
            return false;
        }

        public bool IsAlarmBell(ushort type, out AlarmbellType result)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type.ItemIndex == type)
                {
                    result = Types[i];
                    return true;
                }
            }
            result = default;
            return false;
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Removal runs before creation, so replacing one bell type with another at the same
            // position frees the slot before the new instance is added.
            if (IsAlarmBell(typeOld, out var oldType))
            {
                chunk.GetEntities()?.Remove(blockPosition);
            }
            if (IsAlarmBell(typeNew, out var newType))
            {
                // A freshly placed bell starts with a default NextUsable, which GetFirstUpdate
                // also returns as its first update time.
                AlarmbellInstance instance = new AlarmbellInstance(newType, default);
                chunk.GetOrAllocateEntities().Add(blockPosition, instance);
            }
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Welremex.Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if (!IsAlarmBell(type, out var newType))
            {
                return;
            }
            // Without saved data, no instance is created for the bell at this position.
            if (reader == null)
            {
                return;
            }
            ServerTimeStamp nextUsable = new ServerTimeStamp(reader.ReadVariableLong());
            // Caps the stored value at the cooldown in milliseconds, so a 30 second bell loads
            // with at most 30000.
            nextUsable.Milliseconds = Welremex.Math.Min(nextUsable.Milliseconds, (long)(1000f * newType.CooldownSeconds));
            AlarmbellInstance instance = new AlarmbellInstance(newType, nextUsable);
            chunk.GetOrAllocateEntities().Add(blockPosition, instance);
        }

        public class AlarmbellInstance : IBlockEntityUpdatable, IBlockEntity, IBlockEntitySerializable
        {
            public AlarmbellType Type;
            public ServerTimeStamp NextUsable;

            /// <summary>
            /// Drawn once per instance, so idle bells poll at slightly different intervals rather
            /// than all at the same moment.
            /// </summary>
            private ServerTimeSpan UpdateDelay = ServerTimeSpan.FromRandom(450, 550);

            public AlarmbellInstance(AlarmbellType type, ServerTimeStamp nextUsable)
            {
                Type = type;
                NextUsable = nextUsable;
            }

            public void ManualTrigger(Vector3Int blockPosition)
            {
                AudioManager.SendAudio(blockPosition.Vector, Type.Clip);
                NextUsable = ServerTimeStamp.Now.Add(ServerTimeSpan.FromSeconds(Type.CooldownSeconds));
            }

            public ServerTimeStamp GetFirstUpdate()
            {
                return NextUsable;
            }

            public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
            {
                // Still cooling down: sleep until the cooldown ends instead of searching for
                // monsters.
                if (!NextUsable.IsPassed)
                {
                    nextUpdate = NextUsable;
                    return EUpdatableBlockEntityResult.KeepUpdating;
                }
                if (Monsters.MonsterTracker.TryFindAt(blockPosition, Monsters.MonsterTracker.EMonsterFilter.Any, out var monster))
                {
                    ManualTrigger(blockPosition);
                    // Marks the chunk dirty so the new cooldown is written on the next save.
                    chunk.SetDirty();
                    nextUpdate = NextUsable;
                    return EUpdatableBlockEntityResult.KeepUpdating;
                }
                // No monster found: poll again after this instance's delay, measured from the
                // update time.
                nextUpdate = timeUpdate.Add(UpdateDelay);
                return EUpdatableBlockEntityResult.KeepUpdating;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                // Writes the remaining cooldown, not the absolute stamp. For example, a NextUsable
                // 12000 ms ahead writes 12000, and an elapsed cooldown writes 0.
                if (NextUsable.IsPassed)
                {
                    builder.WriteVariable(0L);
                }
                else
                {
                    builder.WriteVariable(NextUsable.Milliseconds - ServerTimeStamp.Now.Milliseconds);
                }
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }

        public class Callbacks : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IModCallbackConsumer
        {
            private AlarmbellTracker tracker;

            public void OnPlayerClicked(Players.Player player, Shared.PlayerClickedData click)
            {
                // Only a single right click on a block is handled; held buttons, other click types
                // and non-block hits are ignored.
                if (click.IsHoldingButton || click.ClickType != Shared.PlayerClickedData.EClickType.Right || click.HitType != Shared.PlayerClickedData.EHitType.Block)
                {
                    return;
                }
                // The tracker is fetched on the first handled click and kept. If the lookup fails,
                // the click is dropped and the next click tries again.
                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker))
                {
                    return;
                }

                var voxel = click.GetVoxelHit();
                if (!tracker.IsAlarmBell(voxel.TypeHit, out var type))
                {
                    return;
                }
                if (World.TryGetEntity<AlarmbellInstance>(voxel.BlockHit, out var instance))
                {
                    // A click during the cooldown does nothing.
                    if (instance.NextUsable.IsPassed)
                    {
                        instance.ManualTrigger(voxel.BlockHit);
                    }
                }
            }
        }

        public struct AlarmbellType
        {
            public ItemTypes.ItemType Type;
            public AudioManager.AudioClipIndex Clip;
            public float CooldownSeconds;
        }
    }
}
