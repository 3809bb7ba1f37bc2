/*
 * Shows a long vertical list in a Unity ScrollRect but keeps GameObjects only for entries that
 * overlap the viewport. Each entry sits in a deque in top-to-bottom order with its data, a height
 * the sizer measured at the prototype's width, and the instance showing it, if any. Spawned
 * entries are tracked as one index range. Scroll events only set a dirty flag; LateUpdate then
 * spawns entries that came into view and parks the ones that left in a stack of inactive instances
 * for reuse. The host behaviour must forward OnEnable, OnDisable, LateUpdate and OnResize, as
 * PooledScrollRectText below does.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI
{
    public class PooledScrollRectGeneric<TData, TSizer> : IScrollRectNoSizer<TData>
        where TSizer : IScrollRectDataSizer<TData>
    {
        private readonly GameObject ProtoType;
        private readonly TSizer DataSizer;
        private readonly ScrollRect _scrollRect;
        /// <summary>
        /// Index 0 is the top entry at offset 0. Capacity eviction always removes index 0, the
        /// oldest appended entry.
        /// </summary>
        private readonly Welremex.Collections.Deque<DataEntry> _items = new Welremex.Collections.Deque<DataEntry>();
        /// <summary>
        /// The constructor turns 0 and 1 alike into int.MaxValue, so either value means no limit.
        /// </summary>
        private int _capacity;
        private float _prototypeWidth;
        /// <summary>
        /// Sum of all item heights plus one margin between each adjacent pair. For example, three
        /// items of 20 with margin 5 give 60 + 2*5 = 70.
        /// </summary>
        private float _totalHeight;
        /// <summary>
        /// Set once CheckOverlap has filled the corner arrays. LateUpdate and OnResize clear it
        /// because the content rect moves when the view scrolls or resizes.
        /// </summary>
        private bool _hasWorldCorners;
        private bool _isDirtied;

        /// <summary>
        /// The two sentinels together mean nothing is spawned. SpawnEntry narrows them with
        /// Min/Max, so the first spawn sets both to its index.
        /// </summary>
        private int _maxSpawnedEntry = int.MinValue;
        private int _minSpawnedEntry = int.MaxValue;
        private int marginBetweenItems;

        /// <summary>
        /// A max minus min count, which relies on every index between the two ends holding a
        /// spawned instance.
        /// </summary>
        private int SpawnedEntriesCount
        {
            get
            {
                if (_minSpawnedEntry == int.MaxValue)
                {
                    return 0;
                }

                return _maxSpawnedEntry - _minSpawnedEntry + 1;
            }
        }

        /// <summary>
        /// Reused buffers, so the per-frame overlap tests allocate no corner arrays.
        /// </summary>
        private Vector3[] _viewPortCorners = new Vector3[4];
        private Vector3[] _contentCorners = new Vector3[4];
        private Stack<GameObject> _objectPool = new Stack<GameObject>();

        public PooledScrollRectGeneric(ScrollRect scrollRect, GameObject protoType, TSizer sizer, int capacity  = 0, int marginBetweenItems = 0)
        {
            ProtoType = protoType;
            DataSizer = sizer;
            _scrollRect = scrollRect;
            _capacity = capacity > 1 ? capacity : int.MaxValue;
            UpdatePrototypeWidth();
            this.marginBetweenItems = marginBetweenItems;
        }

        /// <summary>
        /// Gives the width the sizer wraps text to. It uses the prototype's own rect width and
        /// falls back to the viewport width when the prototype has no RectTransform.
        /// </summary>
        private void UpdatePrototypeWidth()
        {
            RectTransform rectTransform = this.ProtoType.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                _prototypeWidth = rectTransform.rect.width;
                return;
            }

            this._prototypeWidth = _scrollRect.viewport.rect.width;
        }

        /// <summary>
        /// Shrinking below the current count evicts entries from the top (index 0) until the count
        /// fits. This goes through RemoveAt, so spawned instances and the content height stay
        /// consistent.
        /// </summary>
        public void SetCapacity(int capacity)
        {
            if (this._capacity == capacity)
            {
                return;
            }

            this._items.EnsureCapacity(capacity);
            if (capacity < this._capacity)
            {
                while (this._items.Count > capacity)
                {
                    this.RemoveAt(0);
                }
            }

            this._capacity = capacity;
        }

        public void OnEnable()
        {
            this._scrollRect.onValueChanged.AddListener(this.OnScrollMoved);
            // Applies the current total height, which may have changed while the behaviour was
            // disabled.
            this.AdjustContentSize();
        }

        public void OnDisable()
        {
            this._scrollRect.onValueChanged.RemoveListener(this.OnScrollMoved);
        }

        /// <summary>
        /// Returns every spawned instance to the pool and clears each data slot to default so the
        /// deque drops its references. Then it resets the range sentinels and the height to the
        /// empty state.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < this._items.Count; i++)
            {
                ref DataEntry entry = ref _items.GetAt(i);
                if (entry.GameObject != null)
                {
                    DeleteInstance(i, ref entry);
                }

                entry.Data = default(TData);
            }

            this._items.Clear();
            this._maxSpawnedEntry = int.MinValue;
            this._minSpawnedEntry = int.MaxValue;
            this._totalHeight = 0;
            this.AdjustContentSize();
        }

        /// <summary>
        /// Only marks dirty, so several scroll events in one frame lead to a single visibility pass
        /// in LateUpdate.
        /// </summary>
        private void OnScrollMoved(Vector2 delta)
        {
            this._isDirtied = true;
        }

        public void LateUpdate()
        {
            if (this._isDirtied)
            {
                this._hasWorldCorners = false;
                this._isDirtied = false;
                this.CheckMinMax();
            }
        }

        /// <summary>
        /// A width change changes how text wraps, so every entry is measured again. All spawned
        /// instances are parked because their offsets are now stale. The normalized scroll position
        /// is saved first and restored after the new content height is applied, so the view keeps
        /// the same fraction.
        /// </summary>
        public void OnResize()
        {
            this._hasWorldCorners = false;
            float verticalNormalizedPosition = this._scrollRect.verticalNormalizedPosition;
            // When nothing is spawned, min is int.MaxValue and max is int.MinValue, so this loop
            // runs zero times.
            for (int index = this._minSpawnedEntry; index <= this._maxSpawnedEntry; ++index)
            {
                this.DeleteInstance(index, ref this._items.GetAt(index));
            }

            this._minSpawnedEntry = int.MaxValue;
            this._maxSpawnedEntry = int.MinValue;
            int count = this._items.Count;
            this.UpdatePrototypeWidth();
            this._totalHeight = 0.0f;
            for (int i = 0; i < count; i++)
            {
                ref DataEntry entry = ref this._items.GetAt(i);
                entry.ItemHeight = this.DataSizer.GetHeight(entry.Data, _prototypeWidth);
                this._totalHeight += entry.ItemHeight;
                if (i > 0)
                {
                    this._totalHeight += marginBetweenItems;
                }
            }

            this.AdjustContentSize();
            this._scrollRect.verticalNormalizedPosition = verticalNormalizedPosition;
            // Nothing is spawned now, so the next LateUpdate takes the full-scan path in
            // CheckMinMax.
            this._isDirtied = true;
        }

        public int GetEntryCount()
        {
            return this._items.Count;
        }

        public void ScrollToTop()
        {
            this._scrollRect.verticalNormalizedPosition = 1f;
        }

        public void AppendEntry(TData data)
        {
            // When full, the top entry is evicted before the new one is added at the bottom.
            if (this._items.Count >= this._capacity)
            {
                this.RemoveAt(0);
            }

            var entry = new DataEntry {Data = data};
            entry.ItemHeight = this.DataSizer.GetHeight(data, _prototypeWidth);
            this._items.Enqueue(entry);
            this._totalHeight += entry.ItemHeight;

            // A margin is added only when the new entry has a predecessor to separate from.
            if (this._items.Count > 1)
            {
                this._totalHeight += marginBetweenItems;
            }

            // A normalized position of 0 is the bottom end (ScrollToTop uses 1). If the view sat
            // there before the content grew, it is pinned back to 0 so the new bottom entry stays
            // in view.
            bool wasAtTop = this._scrollRect.verticalNormalizedPosition < 0.0001f;
            this.AdjustContentSize();
            if (wasAtTop)
            {
                this._scrollRect.verticalNormalizedPosition = 0;
            }

            this._isDirtied = true;
        }

        /// <summary>
        /// Returns a reference into deque storage for editing in place. Call EntryFinishEdit
        /// afterwards to push the data to a visible instance. The stored height is not re-measured;
        /// only OnResize does that.
        /// </summary>
        public ref TData EntryStartEdit(int idx)
        {
            return ref this._items.GetAt(idx).Data;
        }

        public void EntryFinishEdit(int idx)
        {
            ref DataEntry entry = ref this._items.GetAt(idx);
            if (entry.GameObject != null)
            {
                this.DataSizer.ApplyData(entry.GameObject, idx, entry.Data);
            }
        }

        /// <summary>
        /// Removes one entry, moves visible entries below it up, fixes the spawned index range, and
        /// shrinks the content height.
        /// </summary>
        public void RemoveAt(int idx)
        {
            ref DataEntry removedEntry = ref this._items.GetAt(idx);
            float removedEntryHeight = removedEntry.ItemHeight;
            float? preservedScrollPosition = null;
            if (SpawnedEntriesCount > 0)
            {
                // when removing an entry out of view, yet the list is already sorted buttom to top, for now I can only
                // fix the position, ie. opening an expanded item and then removing out of view will cause the view to keep
                // itself on the item which expanded
                if (idx < _minSpawnedEntry)
                {
                    // Scales the normalized position by old/new total height. For example, with a
                    // total of 1000, a removed height of 100 and a position of 0.5, the result is
                    // 0.5*1000/900 ≈ 0.556.
                    preservedScrollPosition = _scrollRect.verticalNormalizedPosition * _totalHeight / (_totalHeight - removedEntryHeight);
                }

                // Each visible entry after the removed one moves up by the removed height plus one
                // margin. For example, offset 300, removed height 40 and margin 5 give a new top
                // inset of 255.
                for (int i = _minSpawnedEntry; i <= _maxSpawnedEntry; i++)
                {
                    if (i > idx)
                    {
                        var entry = _items[i];
                        entry.GameObject
                            .GetComponent<RectTransform>()
                            .SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, entry.GameObjectOffset - removedEntryHeight - marginBetweenItems, entry.ItemHeight);
                    }
                }

                if (removedEntry.GameObject != null)
                {
                    DeleteInstance(idx, ref removedEntry);
                }

                // update internal cache indexes
                if (_minSpawnedEntry == _maxSpawnedEntry && _minSpawnedEntry == idx)
                {
                    _minSpawnedEntry = int.MaxValue;
                    _maxSpawnedEntry = int.MinValue;
                }
                else
                {
                    if (_minSpawnedEntry > idx)
                    {
                        _minSpawnedEntry -= 1;
                    }
                    if (_maxSpawnedEntry >= idx)
                    {
                        _maxSpawnedEntry -= 1;
                    }
                }
            }

            // remove entry
            this._items.RemoveAt(idx);
            this._totalHeight -= removedEntryHeight;
            // This keeps the (n-1)-margins rule: the last entry's removal leaves no margin to
            // subtract.
            if (this._items.Count > 0)
            {
                this._totalHeight -= marginBetweenItems;
            }

            this.AdjustContentSize();

            if (preservedScrollPosition.HasValue)
            {
                _scrollRect.verticalNormalizedPosition = preservedScrollPosition.Value;
            }
        }

        /// <summary>
        /// Brings the spawned range in line with the viewport. With nothing spawned, it walks all
        /// entries from offset 0 and spawns each one that overlaps. Otherwise it extends the range
        /// downward and upward while the neighbours overlap, then trims out-of-view entries from
        /// both ends but keeps one as the anchor for GetOffsetHeight.
        /// </summary>
        private void CheckMinMax()
        {
            int iItemCount = this._items.Count;
            if (SpawnedEntriesCount == 0 && iItemCount > 0)
            {
                float spawnOffset = 0;
                for (int i = 0; i < iItemCount; i++)
                {
                    ref DataEntry entry = ref this._items.GetAt(i);
                    if (this.CheckOverlap(spawnOffset, entry.ItemHeight))
                    {
                        this.SpawnEntry(ref entry, i, spawnOffset);
                    }

                    // Offsets accumulate here, so entry i starts at the sum of earlier heights
                    // plus i margins.
                    spawnOffset += entry.ItemHeight;
                    spawnOffset += marginBetweenItems;
                }

                return;
            }

            if (SpawnedEntriesCount == 0)
            {
                return;
            }

            int maxIndex = _maxSpawnedEntry + 1;
            while (maxIndex < iItemCount)
            {
                ref DataEntry maxEntry = ref this._items.GetAt(maxIndex);
                // Derived by walking from the nearest spawned entry, because this entry has no
                // instance to read its position from.
                float maxOffsetHeight = this.GetOffsetHeight(maxIndex);
                if (!this.CheckOverlap(maxOffsetHeight, maxEntry.ItemHeight))
                {
                    break;
                }

                this.SpawnEntry(ref maxEntry, maxIndex, maxOffsetHeight);
                ++maxIndex;
            }

            int minIndex = _minSpawnedEntry - 1;
            while (minIndex >= 0)
            {
                ref DataEntry minEntry = ref this._items.GetAt(minIndex);
                float minOffsetHeight = this.GetOffsetHeight(minIndex);
                if (!this.CheckOverlap(minOffsetHeight, minEntry.ItemHeight))
                {
                    break;
                }

                this.SpawnEntry(ref minEntry, minIndex, minOffsetHeight);
                --minIndex;
            }

            // The trim stops at one entry so a position anchor remains.
            while (SpawnedEntriesCount > 1)
            {
                ref DataEntry minEntry = ref this._items.GetAt(_minSpawnedEntry);
                if (CheckOverlap(minEntry.GameObjectOffset, minEntry.ItemHeight))
                {
                    break;
                }

                DeleteInstance(_minSpawnedEntry, ref minEntry);
                _minSpawnedEntry++;
            }

            while (SpawnedEntriesCount > 1)
            {
                ref DataEntry maxEntry = ref this._items.GetAt(_maxSpawnedEntry);
                if (CheckOverlap(maxEntry.GameObjectOffset, maxEntry.ItemHeight))
                {
                    break;
                }

                DeleteInstance(_maxSpawnedEntry, ref maxEntry);
                _maxSpawnedEntry--;
            }

            // The last anchor being out of view means a jump past the whole range, as in a large
            // scroll or a resize. The range is reset and the full scan runs. That scan path
            // returns without recursing, so the recursion is at most one level deep.
            if (SpawnedEntriesCount == 1)
            {
                ref DataEntry maxEntry = ref this._items.GetAt(_maxSpawnedEntry);
                if (!CheckOverlap(maxEntry.GameObjectOffset, maxEntry.ItemHeight))
                {
                    DeleteInstance(_maxSpawnedEntry, ref maxEntry);
                    this._maxSpawnedEntry = int.MinValue;
                    this._minSpawnedEntry = int.MaxValue;
                    this.CheckMinMax();
                }
            }
        }

        /// <summary>
        /// Lets the sizer reset the instance, hides it, and pools it. Callers must update the
        /// min/max range themselves.
        /// </summary>
        private void DeleteInstance(int index, ref DataEntry entry)
        {
            this.DataSizer.Reset(entry.GameObject, index, entry.Data);
            entry.GameObject.SetActive(false);
            _objectPool.Push(entry.GameObject);
            entry.GameObject = null;
        }

        /// <summary>
        /// Reuses a pooled instance when one exists, otherwise clones the prototype under the
        /// content. It pins the instance to the content's top edge at the given inset and height
        /// and widens the spawned range to include idx.
        /// </summary>
        private void SpawnEntry(ref DataEntry entry, int idx, float offsetHeight)
        {
            GameObject newEntry;
            if (_objectPool.Count > 0)
            {
                newEntry = _objectPool.Pop();
            }
            else
            {
                newEntry = Object.Instantiate(ProtoType.gameObject, _scrollRect.content);
            }

            newEntry.SetActive(true);

            this.DataSizer.ApplyData(newEntry, idx, entry.Data);
            var rectTransform = newEntry.GetComponent<RectTransform>();
            rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, offsetHeight, entry.ItemHeight);
            entry.GameObject = newEntry;
            this._minSpawnedEntry = Mathf.Min(idx, _minSpawnedEntry);
            this._maxSpawnedEntry = Mathf.Max(idx, _maxSpawnedEntry);
        }

        /// <summary>
        /// Tests whether a band of the given height, starting offset units below the content top,
        /// meets the viewport rectangle. Corner 0 is bottom-left and corner 2 is top-right. For
        /// example, with the content top at y=500, offset 120 and height 30, the band spans y
        /// 350..380.
        /// </summary>
        private bool CheckOverlap(float heightOffset, float height)
        {
            if (!this._hasWorldCorners)
            {
                this._scrollRect.viewport.GetWorldCorners(this._viewPortCorners);
                this._scrollRect.content.GetWorldCorners(this._contentCorners);
                
                // if we have a canvas scaler we need to adjust our corners to be relative to the canvas scale
                CanvasScaler canvasScaler = _scrollRect.GetComponentInParent<CanvasScaler>();
                if (canvasScaler != null && canvasScaler.scaleFactor != 1)
                {
                    // Both corner sets are divided by the same factor, so the viewport and content
                    // corners stay in one space.
                    float recipScale = 1 / canvasScaler.scaleFactor;
                    for (int i = 0; i < this._viewPortCorners.Length; i++)
                    {
                        this._viewPortCorners[i] *= recipScale;
                        this._contentCorners[i] *= recipScale;
                    }
                }

                this._hasWorldCorners = true;
            }

            var c = new Rect
            {
                min = this._viewPortCorners[0],
                max = this._viewPortCorners[2]
            };

            Rect r = new Rect();
            r.Set(this._contentCorners[0].x, this._contentCorners[2].y - heightOffset - height, this._contentCorners[2].x - this._contentCorners[0].x, height);
            return c.Overlaps(r);
        }

        private void AdjustContentSize()
        {
            // Only the height changes; the width delta is kept as is.
            Vector2 sizeDelta = this._scrollRect.content.sizeDelta;
            sizeDelta.y = this._totalHeight;
            this._scrollRect.content.sizeDelta = sizeDelta;
        }

        /// <summary>
        /// For a spawned entry this reads the real offset. Otherwise it walks from whichever end of
        /// the spawned range is nearer (max on a tie), adding or subtracting heights plus margins.
        /// For example, with max 10 at offset 400, heights of 30 and margin 5, index 12 gives
        /// 400+35+35 = 470.
        /// </summary>
        private float GetOffsetHeight(int idx)
        {
            DataEntry entry = this._items[idx];
            if (entry.GameObject != null)
            {
                return entry.GameObjectOffset;
            }

            if (SpawnedEntriesCount == 0)
            {
                return 0;
            }

            int minOffset = Mathf.Abs(_minSpawnedEntry - idx);
            int maxOffset = Mathf.Abs(_maxSpawnedEntry - idx);
            int minIndex;
            if (minOffset < maxOffset)
            {
                minIndex = _minSpawnedEntry;
            }
            else
            {
                minIndex = _maxSpawnedEntry;
            }


            float runningTotal = this._items[minIndex].GameObjectOffset;
            if (minIndex > idx)
            {
                while (minIndex != idx)
                {
                    runningTotal -= this._items[--minIndex].ItemHeight;
                    runningTotal -= marginBetweenItems;
                }
            }
            else
            {
                while (minIndex != idx)
                {
                    runningTotal += this._items[minIndex++].ItemHeight;
                    runningTotal += marginBetweenItems;
                }
            }

            return runningTotal;
        }

        /// <summary>
        /// Stored by value in the deque, so code that changes an entry goes through GetAt refs.
        /// Indexer copies are used only for reads.
        /// </summary>
        private struct DataEntry
        {
            public TData Data;
            public float ItemHeight;
            public GameObject GameObject;
            /// <summary>
            /// For a top-anchored rect, offsetMax.y is the negated top inset, so this gives the
            /// distance from the content top. It needs a non-null GameObject.
            /// </summary>
            public float GameObjectOffset => -this.GameObject.GetComponent<RectTransform>().offsetMax.y;
        }
    }

    /// <summary>
    /// Hosts the list for TextMeshPro strings. It builds the implementation in Awake from the
    /// inspector prototype and capacity and forwards Unity lifecycle calls to it.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class PooledScrollRectText : MonoBehaviour
    {
        public GameObject Prototype;
        public int Capacity;
        private PooledScrollRectGeneric<string, Sizer> implementation;

        public PooledScrollRectGeneric<string, Sizer> Implementation => implementation;

        private void Awake()
        {
            this.implementation = new PooledScrollRectGeneric<string, Sizer>(this.GetComponent<ScrollRect>(),
                Prototype, new Sizer(Prototype.GetComponent<TMP_Text>()), Capacity);
        }

        private void OnEnable()
        {
            this.implementation.OnEnable();
        }

        private void OnDisable()
        {
            this.implementation.OnDisable();
        }

        private void LateUpdate()
        {
            this.implementation.LateUpdate();
        }

        private void OnRectTransformDimensionsChange()
        {
            // The null-conditional skips the call while Awake has not built the implementation
            // yet.
            this.implementation?.OnResize();
        }

        public class Sizer : IScrollRectDataSizer<string>
        {
            private TMP_Text sizer;

            public Sizer(TMP_Text sizer)
            {
                this.sizer = sizer;
            }

            public void ApplyData(GameObject instance, int dataIndex, string data)
            {
                instance.GetComponent<TMP_Text>().SetText(data, true);
            }

            public float GetHeight(string data, float width)
            {
                // Measures with the prototype's text component at the given width; y of the
                // preferred size is the height.
                return this.sizer.GetPreferredValues(data, width, 25f).y;
            }

            /// <summary>
            /// Nothing to undo, since ApplyData overwrites the whole text when the instance is
            /// reused.
            /// </summary>
            public void Reset(GameObject instance, int dataIndex, string data)
            {
            }
        }
    }
}
