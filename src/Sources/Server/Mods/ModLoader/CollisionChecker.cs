/*
 * Keeps Unity BoxCollider objects only for the blocks around registered collision sources. On each
 * fixed update, every source reports its state, and the checker covers its bounds at both the
 * current and the estimated next position. It makes sure each block in that range has a collider
 * record, then tells the source whether all records could be built. Records sit in a two-level
 * sorted map keyed first by a 128-block chunk corner, then by the block's offset inside it. Block
 * changes reshape existing records and notify sources whose bounds contain the block, and a
 * periodic sweep destroys records that no source covers.
 */
using System.Collections.Generic;
using static ModLoader;
using Welremex;
using Welremex.Collections;
using UnityEngine;
using Time = Welremex.Time;

namespace Transport
{
    [ModManager]
    public static class CollisionChecker
    {
        /// <summary>
        /// Each entry pairs a source with the integer bounds it last had fully spawned; those
        /// bounds decide change notifications and which records survive the sweep.
        /// </summary>
        public static readonly List<CollisionSource> CollisionSources = new List<CollisionSource>();

        /// <summary>
        /// The outer key is position &amp; ~127 and the inner key is position &amp; 127 as a
        /// Vector3Byte; e.g. (130, 5, -3) splits into chunk (128, 0, -128) and offset (2, 5, 125),
        /// because the masks act on two's complement values.
        /// </summary>
        private static readonly Welremex.Collections.SortedList<Vector3Int, Welremex.Collections.SortedList<Vector3Byte, Collider>> Colliders =
            new Welremex.Collections.SortedList<Vector3Int, Welremex.Collections.SortedList<Vector3Byte, Collider>>(10);

        /// <summary>
        /// Created by AddObj on first use and shared as the parent of every collider GameObject.
        /// </summary>
        private static Transform RootTransform;

        /// <summary>
        /// Game time of the last sweep; starting at 0 means the first sweep waits until more than
        /// ColliderDeletionCheckTimer (3) seconds have passed.
        /// </summary>
        private static double LastColliderDeletionCheckSecs = 0;
        private static double ColliderDeletionCheckTimer = 3;

        public static void RegisterSource(ICollisionSource source)
        {
            // Invalid last bounds cannot equal real bounds, so the first FixedUpdate for this
            // source sees a change and spawns its colliders.
            CollisionSources.Add(new CollisionSource
            {
                LastBoundsMax = Vector3Int.invalidPos,
                LastBoundsMin = Vector3Int.invalidPos,
                Object = source
            });
        }

        [ModCallback(EModCallbackType.OnChangedBlock, "update_collisions")]
        private static void UpdateCollisions(OnTryChangeBlockData data)
        {
            // Only blocks that already have a record are refreshed; a change outside every spawned
            // area costs two lookups and nothing more.
            if (!Colliders.TryGetValue(data.Position & ~127, out var chunkCollider)) return;
            if (!chunkCollider.TryGetValue(new Vector3Byte(data.Position & 127), out var collider)) return;
            // UpdateType already notifies the record's own source, so that source can hear the
            // same change twice.
            collider.UpdateType(data.Position, data.TypeNew);
            TriggerChangeNearby(data.Position);
        }

        [ModCallback(EModCallbackType.OnFixedUpdate, "collisionchecker")]
        private static void FixedUpdate()
        {
            // Walks backwards so RemoveAt for a source asking for removal doesn't shift entries
            // not yet visited.
            for (var i = CollisionSources.Count - 1; i >= 0; i--)
            {
                var source = CollisionSources[i];

                var result = source.Object.OnFixedUpdate();

                if (result.QueueRemoval)
                {
                    CollisionSources.RemoveAt(i);
                    continue;
                }

                var sourcePosition = source.Object.Position;

                // The relative bounds are placed at the current and at the guessed next position,
                // and the first box is grown to cover both; e.g. a box from (-1,0,-1) to (1,2,1)
                // at x=10 moving 3 along x covers x from 9 to 14.
                Vector3 guessedNewPosition = sourcePosition + result.EstimatedDeltaPosition;

                var box = source.Object.PossibleCollisionBounds;

                var shiftedBox = box;
                shiftedBox.Shift(sourcePosition);

                box.Shift(guessedNewPosition);
                shiftedBox.Encapsulate(box);

                var minVec = new Vector3Int(shiftedBox.Min);
                var maxVec = new Vector3Int(shiftedBox.Max);

                // The block walk is skipped while the integer bounds match the last fully spawned
                // ones, unless the source forces it.
                if (result.ForceCheckColliders || minVec != source.LastBoundsMin ||
                    maxVec != source.LastBoundsMax)
                {
                    var touchedAny = false;
                    var allSpawned = true;

                    // All three loops stop at the first block whose type can't be read; touchedAny
                    // records whether any block visited so far has a collider.
                    for (var x = minVec.x; x <= maxVec.x && allSpawned; x++)
                    for (var y = minVec.y; y <= maxVec.y && allSpawned; y++)
                    for (var z = minVec.z; z <= maxVec.z && allSpawned; z++)
                        if (EnsureExists(source, new Vector3Int(x, y, z), out var hasCollider))
                        {
                            touchedAny |= hasCollider;
                        }
                        else
                        {
                            // On failure the source hears false once; hasCollider is always false
                            // here, so collidersNearby equals touchedAny.
                            source.Object.OnCollidersSpawnedResult(false, touchedAny || hasCollider);
                            allSpawned = false;
                        }

                    // The last bounds stay unchanged on failure, so the next tick sees a
                    // difference again and retries the whole range.
                    if (!allSpawned) continue;

                    source.LastBoundsMax = maxVec;
                    source.LastBoundsMin = minVec;

                    source.Object.OnCollidersSpawnedResult(true, touchedAny);
                }
            }

            // The sweep checks every record once more than ColliderDeletionCheckTimer seconds have
            // passed since the previous sweep.
            if (Time.SecondsSinceStartDoubleThisFrame - LastColliderDeletionCheckSecs > ColliderDeletionCheckTimer)
            {
                LastColliderDeletionCheckSecs = Time.SecondsSinceStartDoubleThisFrame;
                for (var i = Colliders.Count - 1; i >= 0; i--)
                {
                    var chunkKey = Colliders.GetKeyAtIndex(i);
                    var chunk = Colliders.GetValueAtIndex(i);

                    for (var j = chunk.Count - 1; j >= 0; j--)
                    {
                        var blockPosition = chunk.GetKeyAtIndex(j).ToWorld(chunkKey);
                        var collider = chunk.GetValueAtIndex(j);

                        // A record survives if some registered source's last bounds still contain
                        // its block; otherwise its GameObjects are destroyed and the record is
                        // removed.
                        if (collider.CheckExistence(blockPosition)) continue;
                        collider.Destroy();
                        chunk.RemoveAt(j);
                    }

                    // Chunks left empty are dropped here, including those that EnsureExists
                    // created for a block it could not read.
                    if (chunk.Count == 0)
                        Colliders.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns true when a record exists or was just made, and false only when the world gives
        /// no type for the block. hasCollider reports whether an existing record holds box objects,
        /// or whether the new type calls for them.
        /// </summary>
        private static bool EnsureExists(CollisionSource source, Vector3Int position, out bool hasCollider)
        {
            var chunkKey = position & ~127;
            var blockKey = new Vector3Byte(position & 127);
            int chunkIndex;
            Welremex.Collections.SortedList<Vector3Byte, Collider> collidersChunk;
            int blockIndex;

            if (Colliders.Contains(chunkKey, out chunkIndex))
            {
                collidersChunk = Colliders.GetValueAtIndex(chunkIndex);
                if (collidersChunk.Contains(blockKey, out blockIndex))
                {
                    hasCollider = collidersChunk.GetValueAtIndexRef(blockIndex).IsCollider;
                    return true;
                }
            }
            else
            {
                // A missing chunk gets an empty list before the block is read, and slot 0 is where
                // its first record goes.
                collidersChunk = new Welremex.Collections.SortedList<Vector3Byte, Collider>(5);
                Colliders.Add(chunkKey, collidersChunk, chunkIndex);
                blockIndex = 0;
            }

            ItemTypes.ItemType type;
            // No record is added on this failure, so the block is tried again the next time a
            // range covering it is walked.
            if (!World.TryGetTypeAt(position, out type))
            {
                hasCollider = false;
                return false;
            }

            // Physics types get one box per collider that impacts physics, other solid types get a
            // unit cube centred on the block, and non-solid types get an empty record that still
            // marks the block as checked.
            if (type.CollidersAnyPhysics)
            {
                hasCollider = true;
                collidersChunk.Add(blockKey, new Collider(source, position, type.Colliders));
            }
            else
            {
                Collider collider;
                if (type.IsSolid)
                {
                    hasCollider = true;
                    collider = new Collider(
                        source,
                        position,
                        new BoundsPip(Vector3.one * -0.5f, Vector3.one * 0.5f)
                    );
                }
                else
                {
                    hasCollider = false;
                    collider = new Collider(source, position);
                }

                // The slot from the failed Contains lookup is passed to Add; the physics branch
                // above calls Add without it.
                collidersChunk.Add(blockKey, collider, blockIndex);
            }

            // Every new record notifies all sources whose last bounds cover it, not only the
            // source being processed.
            TriggerChangeNearby(position);
            return true;
        }

        private static void TriggerChangeNearby(Vector3Int position)
        {
            for (var i = 0; i < CollisionSources.Count; i++)
            {
                var source = CollisionSources[i];
                // Only each source's last fully spawned bounds count here, not a range still being
                // walked.
                if (source.LastBoundsMin <= position && source.LastBoundsMax >= position)
                    source.Object.OnColliderChangeNearby();
            }
        }

        public class CollisionSource
        {
            public ICollisionSource Object;
            public Vector3Int LastBoundsMin;
            public Vector3Int LastBoundsMax;
        }

        private class Collider
        {
            /// <summary>
            /// The source this record is kept for; CheckExistence replaces or clears it during the
            /// sweep.
            /// </summary>
            private CollisionSource source;
            private StructList<GameObject> objects;

            /// <summary>
            /// True once at least one box GameObject exists; an empty record only marks a block as
            /// checked.
            /// </summary>
            public bool IsCollider => objects.Count > 0;

            public Collider(CollisionSource source, Vector3Int position)
            {
                this.source = source;
                objects = new StructList<GameObject>(1);
            }

            public Collider(CollisionSource source, Vector3Int position, BoundsPip bounds)
            {
                this.source = source;
                objects = new StructList<GameObject>(1);
                // All-zero bounds add no object and leave the record empty.
                if (bounds.Min == Vector3.zero && bounds.Max == Vector3.zero) return;
                AddObj(position, bounds);
            }

            public Collider(CollisionSource source, Vector3Int position, List<ItemTypes.ItemType.Collider> bounds)
            {
                this.source = source;
                objects = new StructList<GameObject>(bounds.Count);
                for (var i = 0; i < bounds.Count; i++)
                    if (bounds[i].ImpactsPhysics)
                        AddObj(position, bounds[i].Box);
            }

            /// <summary>
            /// Keeps the current source if it is still registered and still covers the block;
            /// otherwise it adopts the first registered source that does, so a record passes
            /// between sources instead of being rebuilt.
            /// </summary>
            public bool CheckExistence(Vector3Int position)
            {
                if (source != null)
                {
                    if (CollisionSources.Contains(source) && source.LastBoundsMin <= position && source.LastBoundsMax >= position)
                    {
                        return true;
                    }

                    source = null;
                }

                for (int i = 0; i < CollisionSources.Count; i++)
                {
                    var sourceCheck = CollisionSources[i];
                    if (sourceCheck.LastBoundsMin <= position && sourceCheck.LastBoundsMax >= position)
                    {
                        source = sourceCheck;
                        return true;
                    }
                }
                return false;
            }

            public void Destroy()
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    MonoBehaviour.Destroy(this.objects[i]);
                }
                objects.Clear();
            }

            private void AddObj(Vector3Int position, BoundsPip bounds)
            {
                if (RootTransform == null)
                    RootTransform = new GameObject("ColliderParent").transform;

                // GOTypes makes the object with a BoxCollider, which GetComponent below finds; the
                // box is centred at the block position plus the bounds centre and sized to the
                // bounds.
                var newObject = new GameObject("box", GOTypes);
                newObject.transform.SetParent(RootTransform);
                newObject.transform.position = position.Vector + bounds.Center;
                var collider = newObject.GetComponent<BoxCollider>();
                collider.size = bounds.Size;

                this.objects.Add(newObject);
            }

            /// <summary>
            /// Reshapes the existing GameObjects in place: reused boxes are moved and resized,
            /// missing ones are added, and surplus ones are destroyed from the end.
            /// </summary>
            public void UpdateType(Vector3Int position, ItemTypes.ItemType newType)
            {
                if (newType.CollidersAnyPhysics)
                {
                    var desiredCount = newType.ColliderCountWithPhysics;
                    // E.g. with 3 objects and 2 physics colliders, both colliders reuse objects
                    // and the third object is destroyed. With 1 object and 3 wanted, one is
                    // reused, i ends just past that collider, and the loop below adds the other
                    // two.
                    var minCount = Math.Min(objects.Count, desiredCount);
                    var k = 0;
                    var i = 0;
                    for (; i < newType.Colliders.Count && k < minCount; i++)
                        if (newType.Colliders[i].ImpactsPhysics)
                            RepurposeObject(objects[k++], position, newType.Colliders[i].Box);

                    if (desiredCount > objects.Count)
                    {
                        for (; i < newType.Colliders.Count; i++)
                        {
                            if (newType.Colliders[i].ImpactsPhysics)
                                AddObj(position, newType.Colliders[i].Box);
                        }
                    }
                    else
                    {
                        while (objects.Count > minCount)
                        {
                            MonoBehaviour.Destroy(objects[objects.Count - 1]);
                            objects.RemoveAt(objects.Count-1);
                        }
                    }
                }
                else if (newType.IsSolid)
                {
                    // A solid type without physics colliders keeps or creates exactly one unit
                    // cube.
                    while (objects.Count > 1)
                    {
                        MonoBehaviour.Destroy(objects[objects.Count - 1]);
                        objects.RemoveAt(objects.Count - 1);
                    }

                    var box = new BoundsPip(Vector3.one * -0.5f, Vector3.one * 0.5f);
                    if(objects.Count == 1)
                        RepurposeObject(objects[0], position, box);
                    else
                        AddObj(position, box);
                }
                else
                {
                    // Non-solid types leave the record empty, the same as EnsureExists makes it
                    // for them.
                    while (objects.Count > 0)
                    {
                        MonoBehaviour.Destroy(objects[objects.Count - 1]);
                        objects.RemoveAt(objects.Count - 1);
                    }
                }

                // Notifies this record's source in addition to the TriggerChangeNearby call in
                // UpdateCollisions.
                source.Object.OnColliderChangeNearby();
            }

            private static void RepurposeObject(GameObject existingObject, Vector3Int position, BoundsPip box)
            {
                existingObject.transform.position = position.Vector + box.Center;
                var collider = existingObject.GetComponent<BoxCollider>();
                collider.size = box.Size;
            }

            static Collider()
            {
                // Type list passed to each new GameObject so it is created with a BoxCollider.
                GOTypes = new[] {typeof(BoxCollider)};
            }

            private static readonly System.Type[] GOTypes;
        }

        /// <summary>
        /// Contract for objects that need world colliders around them: Position and
        /// PossibleCollisionBounds are combined each tick, and the two callbacks report spawn
        /// results and nearby block changes.
        /// </summary>
        public interface ICollisionSource
        {
            Vector3 Position { get; }
            BoundsPip PossibleCollisionBounds { get; }
            OnFixedUpdateResult OnFixedUpdate();
            void OnCollidersSpawnedResult(bool success, bool collidersNearby);
            void OnColliderChangeNearby();
        }

        /// <summary>
        /// EstimatedDeltaPosition widens the checked range toward where the source will be;
        /// QueueRemoval drops the source before any check; ForceCheckColliders repeats the block
        /// walk even when the bounds are unchanged.
        /// </summary>
        public struct OnFixedUpdateResult
        {
            public Vector3 EstimatedDeltaPosition;
            public bool QueueRemoval;
            public bool ForceCheckColliders;
        }
    }
}
