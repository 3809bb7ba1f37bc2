/*
 * Keeps key/value pairs in two parallel arrays ordered by a key comparer, so every lookup, insert
 * and removal finds its slot with Array.BinarySearch over the first count entries. The comparer
 * comes from the constructor or, failing that, from the key type's ordinal or IComparable
 * ordering. Most mutators check capacity first and call Grow, which replaces both arrays together
 * so indices stay aligned. Overloads that take a binarySearchResult let a caller search once, for
 * example through Contains(key, out index), and then insert without searching again. BorrowedList
 * and the two enumerators are read-only views that read the backing arrays directly instead of
 * copying them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Welremex.Collections
{
	public class SortedList<TKey, TVal> : IDictionary<TKey, TVal>, ICollection<KeyValuePair<TKey, TVal>>, IEnumerable<KeyValuePair<TKey, TVal>>, IEnumerable
	{
		/// <summary>
		/// Adapts a two-argument delegate to IComparer so it can be handed to Array.BinarySearch
		/// and Array.Sort.
		/// </summary>
		public class Comparer : System.Collections.Generic.IComparer<TKey>
		{
			public System.Func<TKey, TKey, int> ComparerFunc { get; }

			public Comparer(System.Func<TKey, TKey, int> func)
			{
				this.ComparerFunc = func;
			}

			public int Compare(TKey x, TKey y)
			{
				return ComparerFunc.Invoke(x, y);
			}
		}
		/// <summary>
		/// Read-only view over the first count slots of a backing array. It keeps the array
		/// reference and the count it was given, so after the owner grows or changes its count, an
		/// existing view still reads the old array and the old count.
		/// </summary>
		public struct BorrowedList<TBorrowed> : ICollection<TBorrowed>, IEnumerable<TBorrowed>, IEnumerable, IList<TBorrowed>
		{
			private class BorrowedEnumerator : System.Collections.Generic.IEnumerator<TBorrowed>, System.Collections.IEnumerator, System.IDisposable
			{
				/// <summary>
				/// Holds its own copy of the view struct, so it sees the array and count captured
				/// when the enumerator was created.
				/// </summary>
				private SortedList<TKey, TVal>.BorrowedList<TBorrowed> list;

				private int index = -1;

				public TBorrowed Current
				{
					get
					{
						return this.list.array[this.index];
					}
				}

				object System.Collections.IEnumerator.Current
				{
					get
					{
						return this.list.array[this.index];
					}
				}

				public BorrowedEnumerator(SortedList<TKey, TVal>.BorrowedList<TBorrowed> list)
				{
					this.list = list;
				}

				public void Dispose()
				{
				}

				public bool MoveNext()
				{
					this.index++;
					return this.index < this.list.count;
				}

				public void Reset()
				{
					this.index = -1;
				}
			}

			/// <summary>
			/// Shared with the owning SortedList rather than copied; slots at count and beyond are
			/// not part of the view.
			/// </summary>
			private TBorrowed[] array;

			private int count;

			public TBorrowed this[int index]
			{
				get
				{
					// Only indices below count are allowed, even though the array itself may be
					// longer.
					if (index < 0 || index >= this.count)
					{
						throw new ArgumentOutOfRangeException();
					}
					return this.array[index];
				}
				set
				{
					throw new InvalidOperationException("Read-only collection");
				}
			}

			public int Count
			{
				get
				{
					return this.count;
				}
			}

			public bool IsReadOnly
			{
				get
				{
					return true;
				}
			}

			public BorrowedList(TBorrowed[] array, int count)
			{
				this.array = array;
				this.count = count;
			}

			public void Add(TBorrowed item)
			{
				throw new InvalidOperationException("Read-only collection");
			}

			public void Clear()
			{
				throw new InvalidOperationException("Read-only collection");
			}

			public bool Contains(TBorrowed item)
			{
				EqualityComparer<TBorrowed> equalityComparer = EqualityComparer<TBorrowed>.Default;
				for (int i = 0; i < this.count; i++)
				{
					if (equalityComparer.Equals(this.array[i], item))
					{
						return true;
					}
				}
				return false;
			}

			public void CopyTo(TBorrowed[] array, int arrayIndex)
			{
				Array.Copy(this.array, 0, array, arrayIndex, this.count);
			}

			public System.Collections.Generic.IEnumerator<TBorrowed> GetEnumerator()
			{
				return new SortedList<TKey, TVal>.BorrowedList<TBorrowed>.BorrowedEnumerator(this);
			}

			public int IndexOf(TBorrowed item)
			{
				// Searches only the live range, so stale slots past count never match; gives -1
				// when the item is absent.
				return Array.IndexOf(this.array, item, 0, this.count);
			}

			public void Insert(int index, TBorrowed item)
			{
				throw new InvalidOperationException("Read-only collection");
			}

			public bool Remove(TBorrowed item)
			{
				throw new InvalidOperationException("Read-only collection");
			}

			public void RemoveAt(int index)
			{
				throw new InvalidOperationException("Read-only collection");
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return new SortedList<TKey, TVal>.BorrowedList<TBorrowed>.BorrowedEnumerator(this);
			}
		}

		/// <summary>
		/// Reads the owner's arrays and count live at each step, so entries added or removed during
		/// enumeration change what it yields.
		/// </summary>
		private class PairValueEnumerator : System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TVal>>, System.Collections.IEnumerator, System.IDisposable
		{
			private SortedList<TKey, TVal> list;

			private int index = -1;

			public KeyValuePair<TKey, TVal> Current
			{
				get
				{
					return new KeyValuePair<TKey, TVal>(this.list.keys[this.index], this.list.vals[this.index]);
				}
			}

			object System.Collections.IEnumerator.Current
			{
				get
				{
					return this.Current;
				}
			}

			public PairValueEnumerator(SortedList<TKey, TVal> list)
			{
				this.list = list;
			}

			public void Dispose()
			{
			}

			public bool MoveNext()
			{
				this.index++;
				return this.index < this.list.count;
			}

			public void Reset()
			{
				this.index = -1;
			}
		}

		/// <summary>
		/// keys and vals are parallel: the key at slot i belongs to the value at slot i, and only
		/// slots below count are in use. The first count keys must stay in comparer order for the
		/// binary searches to work.
		/// </summary>
		private TKey[] keys;

		private TVal[] vals;

		private int count;

		private System.Collections.Generic.IComparer<TKey> comparer;

		public int Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return this.count;
			}
		}

		public ICollection<TKey> Keys
		{
			get
			{
				return new SortedList<TKey, TVal>.BorrowedList<TKey>(this.keys, this.count);
			}
		}

		public ICollection<TVal> Values
		{
			get
			{
				return new SortedList<TKey, TVal>.BorrowedList<TVal>(this.vals, this.count);
			}
		}

		/// <summary>
		/// Returns the struct directly; going through Keys or Values boxes it as an ICollection.
		/// </summary>
		public SortedList<TKey, TVal>.BorrowedList<TKey> KeysUnboxed
		{
			get
			{
				return new SortedList<TKey, TVal>.BorrowedList<TKey>(this.keys, this.count);
			}
		}

		public SortedList<TKey, TVal>.BorrowedList<TVal> ValuesUnboxed
		{
			get
			{
				return new SortedList<TKey, TVal>.BorrowedList<TVal>(this.vals, this.count);
			}
		}

		/// <summary>
		/// Exposes the backing array itself, whose length is the capacity and may be larger than
		/// Count.
		/// </summary>
		public TKey[] KeysRaw
		{
			get
			{
				return this.keys;
			}
		}

		public TVal[] ValsRaw
		{
			get
			{
				return this.vals;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public TVal this[TKey key]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				TVal result = default(TVal);
				if (TryGetValue(key, out result))
				{
					return result;
				}
				throw new KeyNotFoundException();
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				// Goes through AddOverride, so an existing key has its value replaced and a new
				// key is inserted in order.
				AddOverride(key, value);
			}
		}

		public SortedList()
			: this(20)
		{
		}

		public SortedList(int capacity, Func<TKey, TKey, int> compareFunc)
		{
			// Capacity is raised to at least 3, so a requested capacity of 0 still allocates three
			// slots.
			capacity = Math.Max(capacity, 3);
			if (compareFunc == null)
			{
				this.comparer = CreateComparer();
			}
			else
			{
				this.comparer = new Comparer(compareFunc);
			}
			this.keys = new TKey[capacity];
			this.vals = new TVal[capacity];
		}

		public SortedList(int capacity, IComparer<TKey> comparer = null)
		{
			capacity = Math.Max(capacity, 3);
			this.comparer = comparer ?? CreateComparer();
			this.keys = new TKey[capacity];
			this.vals = new TVal[capacity];
		}

		/// <summary>
		/// The new arrays are sized exactly to the source count, so the first Add grows them. The
		/// comparer instance is shared with the source.
		/// </summary>
		public SortedList(SortedList<TKey, TVal> roofs)
		{
			keys = new TKey[roofs.count];
			Array.Copy(roofs.keys, keys, roofs.count);
			vals = new TVal[roofs.count];
			Array.Copy(roofs.vals, vals, roofs.count);
			count = roofs.count;
			comparer = roofs.comparer;
		}

		private IComparer<TKey> CreateComparer()
		{
			if (typeof(TKey) == typeof(string))
			{
				// Strings are compared ordinally, not by culture.
				return System.StringComparer.Ordinal as IComparer<TKey>;
			}
			if (typeof(IComparable<TKey>).IsAssignableFrom(typeof(TKey)))
			{
				return Comparer<TKey>.Default;
			}
			if (typeof(IComparable).IsAssignableFrom(typeof(TKey)))
			{
				return Comparer<TKey>.Default;
			}
			// Reached only when no comparer was supplied and the key type implements neither
			// comparison interface.
			throw new ArgumentException($"Made a SortedList with key type {typeof(TKey)} but it does not implement IComparable<TKey> or IComparable, not was a compare function passed");
		}

		/// <summary>
		/// Replaces the whole contents from two lists that may be in any order, then sorts both
		/// arrays together by key.
		/// </summary>
		public void FillUnsorted(System.Collections.Generic.List<TKey> okeys, System.Collections.Generic.List<TVal> ovals)
		{
			// When the new data does not fit, both arrays are reallocated at exactly the key
			// count. Otherwise, any old entries past the new count are cleared so they hold no
			// stale references.
			if (okeys.Count > keys.Length)
			{
				this.keys = new TKey[okeys.Count];
				this.vals = new TVal[ovals.Count];
			}
			else if (okeys.Count < count)
			{
				Array.Clear(keys, okeys.Count, count - okeys.Count);
				Array.Clear(vals, ovals.Count, count - ovals.Count);
			}
			okeys.CopyTo(this.keys);
			ovals.CopyTo(this.vals);
			count = okeys.Count;
			// Array.Sort with a keys array and an items array moves each value along with its key,
			// so the pairs stay aligned.
			Array.Sort(keys, vals, 0, count, comparer);
		}

		/// <summary>
		/// Does not check for an existing key. On a match, BinarySearch returns that match's index
		/// and the new pair is inserted beside it, so equal keys can pile up. Use AddIfUnique or
		/// AddOverride to avoid this.
		/// </summary>
		public void Add(TKey key, TVal val)
		{
			// Grows before searching so there is always a free slot for the insertion below.
			if (this.count == this.keys.Length)
			{
				this.Grow();
			}
			int index = Array.BinarySearch(this.keys, 0, count, key, this.comparer);
			if (index < 0)
			{
				// A negative result is the bitwise complement of the insertion point. For example,
				// -3 becomes 2, the first slot whose key is greater.
				index = ~index;
			}
			if (index < this.count)
			{
				// An insertion point inside the live range needs the later entries moved up. At
				// the end, the slot is free and is written directly.
				this.keys.Insert(key, index, count);
				this.vals.Insert(val, index, count);
			}
			else
			{
				this.keys[index] = key;
				this.vals[index] = val;
			}
			this.count++;
		}

		/// <summary>
		/// The caller must pass a BinarySearch result taken over the current contents, in either
		/// raw or complemented form. Grow keeps every index in place, so the result stays valid
		/// after growing.
		/// </summary>
		public void Add(TKey key, TVal val, int binarySearchResult)
		{
			if (this.count == this.keys.Length)
			{
				this.Grow();
			}
			if (binarySearchResult < 0)
			{
				binarySearchResult = ~binarySearchResult;
			}
			if (binarySearchResult < this.count)
			{
				this.keys.Insert(key, binarySearchResult, count);
				this.vals.Insert(val, binarySearchResult, count);
			}
			else
			{
				this.keys[binarySearchResult] = key;
				this.vals[binarySearchResult] = val;
			}
			this.count++;
		}

		/// <summary>
		/// The returned reference points into the current vals array. It stops tracking the stored
		/// value once a later Grow replaces that array.
		/// </summary>
		public ref TVal AddReturnValRef(TKey key, TVal val, int binarySearchResult)
		{
			if (this.count == this.keys.Length)
			{
				this.Grow();
			}
			if (binarySearchResult < 0)
			{
				binarySearchResult = ~binarySearchResult;
			}
			if (binarySearchResult < this.count)
			{
				this.keys.Insert(key, binarySearchResult, count);
				this.vals.Insert(val, binarySearchResult, count);
			}
			else
			{
				this.keys[binarySearchResult] = key;
				this.vals[binarySearchResult] = val;
			}
			this.count++;
			return ref this.vals[binarySearchResult];
		}

		/// <summary>
		/// Returns false and leaves the list unchanged when an equal key is already present.
		/// </summary>
		public bool AddIfUnique(TKey key, TVal val)
		{
			if (this.count == this.keys.Length)
			{
				this.Grow();
			}
			int index = Array.BinarySearch(this.keys, 0, this.count, key, this.comparer);
			if (index < 0)
			{
				index = ~index;
				if (index < this.count)
				{
					this.keys.Insert(key, index, count);
					this.vals.Insert(val, index, count);
				}
				else
				{
					this.keys[index] = key;
					this.vals[index] = val;
				}
				this.count++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Replaces both the key and the value on a match, so a key that compares equal but is a
		/// different object replaces the stored one.
		/// </summary>
		public void AddOverride(TKey key, TVal val)
		{
			if (this.count == this.keys.Length)
			{
				this.Grow();
			}
			int index = Array.BinarySearch(this.keys, 0, this.count, key, this.comparer);
			if (index < 0)
			{
				index = ~index;
				if (index < this.count)
				{
					this.keys.Insert(key, index, count);
					this.vals.Insert(val, index, count);
				}
				else
				{
					this.keys[index] = key;
					this.vals[index] = val;
				}
				this.count++;
			}
			else
			{
				this.keys[index] = key;
				this.vals[index] = val;
			}
		}

		/// <summary>
		/// A non-negative binarySearchResult is taken as the slot of an existing key and is
		/// overwritten in place.
		/// </summary>
		public void AddOverride(TKey key, TVal val, int binarySearchResult)
		{
			if (this.count == this.keys.Length)
			{
				this.Grow();
			}
			if (binarySearchResult < 0)
			{
				binarySearchResult = ~binarySearchResult;
				if (binarySearchResult < this.count)
				{
					this.keys.Insert(key, binarySearchResult, count);
					this.vals.Insert(val, binarySearchResult, count);
				}
				else
				{
					this.keys[binarySearchResult] = key;
					this.vals[binarySearchResult] = val;
				}
				this.count++;
			}
			else
			{
				this.keys[binarySearchResult] = key;
				this.vals[binarySearchResult] = val;
			}
		}

		/// <summary>
		/// Removes every pair whose value matches, in one pass, by compacting the kept pairs toward
		/// the front in their original order. For example, with values [a,b,c] where only b
		/// matches: a stays at 0, b's slot is cleared, and c is copied to slot 1. The count becomes
		/// 2 and the method returns 1.
		/// </summary>
		public int RemoveWhereValue(Func<TVal, bool> func)
		{
			if (this.count == 0)
			{
				return 0;
			}
			// keptCount never passes readIndex, so a kept pair is copied to the same slot or an
			// earlier one, never onto data not yet read.
			int keptCount = 0;
			int readIndex = 0;
			do
			{
				ref TVal valRef = ref this.vals[readIndex];
				ref TKey keyRef = ref this.keys[readIndex];
				if (func(valRef))
				{
					valRef = default(TVal);
					keyRef = default(TKey);
				}
				else
				{
					this.vals[keptCount] = valRef;
					this.keys[keptCount] = keyRef;
					keptCount++;
				}
				readIndex++;
			}
			while (readIndex != count);
			int removedCount = count - keptCount;
			count = keptCount;
			return removedCount;
		}

		/// <summary>
		/// With count 0 the index is -1 and the array access throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TVal PopLast()
		{
			TVal result = this.vals[this.count - 1];
			this.vals[this.count - 1] = default(TVal);
			this.keys[this.count - 1] = default(TKey);
			this.count--;
			return result;
		}

		/// <summary>
		/// Writes at the end without searching. The caller must append keys in comparer order, or
		/// later binary searches give wrong answers.
		/// </summary>
		public void Append(TKey key, TVal val)
		{
			if (this.count == this.keys.Length)
			{
				this.Grow();
			}
			this.keys[this.count] = key;
			this.vals[this.count] = val;
			this.count++;
		}

		/// <summary>
		/// Writes without reordering, so the new key must fit the order of its neighbours.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetAtIndex(int index, TKey key, TVal val)
		{
			this.keys[index] = key;
			this.vals[index] = val;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetKeyAtIndex(int index, TKey key)
		{
			this.keys[index] = key;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetValueAtIndex(int index, TVal val)
		{
			this.vals[index] = val;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Contains(TKey key)
		{
			if (this.count == 0)
			{
				return false;
			}
			return Array.BinarySearch(this.keys, 0, this.count, key, this.comparer) >= 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Contains(TKey key, out int foundIndex)
		{
			if (this.count == 0)
			{
				foundIndex = -1;
				return false;
			}
			foundIndex = Array.BinarySearch(keys, 0, this.count, key, this.comparer);
			return foundIndex >= 0;
		}

		/// <summary>
		/// Searches only the slots from minimumIndex up to maximumIndexPlusOne, exclusive.
		/// foundIndex is an index into the whole array, and when the key is absent it is the
		/// complement of the absolute insertion point.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Contains(TKey key, int minimumIndex, int maximumIndexPlusOne, out int foundIndex)
		{
			if (this.count == 0)
			{
				foundIndex = -1;
				return false;
			}
			foundIndex = Array.BinarySearch(keys, minimumIndex, maximumIndexPlusOne - minimumIndex, key, this.comparer);
			return foundIndex >= 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetValue(TKey key, out TVal val)
		{
			if (this.count == 0)
			{
				val = default(TVal);
				return false;
			}
			int index = Array.BinarySearch(this.keys, 0, this.count, key, this.comparer);
			if (index >= 0)
			{
				val = this.vals[index];
				return true;
			}
			val = default(TVal);
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public (TKey, TVal) GetAtIndex(int index)
		{
			return (keys[index], vals[index]);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TKey GetKeyAtIndex(int index)
		{
			return keys[index];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref TKey GetKeyAtIndexRef(int index)
		{
			return ref keys[index];
		}

		/// <summary>
		/// A missing key gives a negative index here, so the array access throws instead of
		/// returning a default.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TVal GetValue(TKey key)
		{
			return vals[Array.BinarySearch(keys, 0, count, key, this.comparer)];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref TVal GetValueRef(TKey key)
		{
			return ref vals[Array.BinarySearch(keys, 0, count, key, this.comparer)];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TVal GetValueAtIndex(int index)
		{
			return vals[index];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref TVal GetValueAtIndexRef(int index)
		{
			return ref vals[index];
		}

		/// <summary>
		/// Unlike TryGetValue, this needs no empty-list check: a search over zero entries returns a
		/// negative result and falls through to the fallback.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TVal GetValueOrDefault(TKey key, TVal fallback)
		{
			int index = Array.BinarySearch(this.keys, 0, this.count, key, this.comparer);
			if (index >= 0)
			{
				return this.vals[index];
			}
			return fallback;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Remove(TKey key)
		{
			int index = 0;
			if (Contains(key, out index))
			{
				RemoveAt(index, 1);
				return true;
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Remove(TKey key, out TVal foundVal)
		{
			int index = 0;
			if (Contains(key, out index))
			{
				foundVal = vals[index];
				RemoveAt(index);
				return true;
			}
			foundVal = default(TVal);
			return false;
		}

		/// <summary>
		/// Removes amount consecutive entries starting at index. For example, with count 5,
		/// RemoveAt(1, 2) gives endIndex 3. The two entries at 3 and 4 are shifted down by 2, then
		/// the loop clears slots 4 and 3 and leaves count at 3.
		/// </summary>
		public void RemoveAt(int index, int amount = 1)
		{
			int endIndex = index + amount;
			// When the removed block reaches the end, nothing after it needs to move.
			if (endIndex < count)
			{
				keys.Shift(endIndex, count - endIndex, -amount);
				vals.Shift(endIndex, count - endIndex, -amount);
			}
			// Each pass lowers count and clears the freed slot at the end, so stale references are
			// not kept.
			while (amount-- > 0)
			{
				keys[--count] = default(TKey);
				vals[count] = default(TVal);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Grow()
		{
			// Grows by a factor of 1.6 but by at least 4 slots. For example, 20 becomes 32, while
			// 3 becomes 7 because 3 × 1.6 truncates to 4.
			Array.Resize(ref keys, Math.Max((int)((float)keys.Length * 1.6f), keys.Length + 4));
			Array.Resize(ref vals, Math.Max((int)((float)vals.Length * 1.6f), vals.Length + 4));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Clear()
		{
			Array.Clear(keys, 0, this.count);
			Array.Clear(vals, 0, this.count);
			this.count = 0;
		}

		/// <summary>
		/// When requireZeroing is false, the old pairs stay in the arrays past count until later
		/// writes overwrite them; only the count is reset.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Clear(bool requireZeroing)
		{
			if (requireZeroing)
			{
				Array.Clear(keys, 0, this.count);
				Array.Clear(vals, 0, this.count);
			}
			this.count = 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool ContainsKey(TKey key)
		{
			int foundIndex;
			return Contains(key, out foundIndex);
		}

		/// <summary>
		/// Goes through AddIfUnique, so an already present key is ignored without an error.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(KeyValuePair<TKey, TVal> item)
		{
			AddIfUnique(item.Key, item.Value);
		}

		/// <summary>
		/// Matches on the key alone; the pair's value is not compared.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Contains(KeyValuePair<TKey, TVal> item)
		{
			return Contains(item.Key);
		}

		public void CopyTo(System.Collections.Generic.List<TKey> okeys, System.Collections.Generic.List<TVal> ovals)
		{
			for (int i = 0; i < this.count; i++)
			{
				okeys.Add(keys[i]);
				ovals.Add(vals[i]);
			}
		}

		public void CopyTo(KeyValuePair<TKey, TVal>[] array, int arrayIndex)
		{
			for (int i = 0; i < this.count; i++)
			{
				array[i + arrayIndex] = new KeyValuePair<TKey, TVal>(keys[i], vals[i]);
			}
		}

		/// <summary>
		/// Makes the target hold the same pairs. Its arrays are reallocated only when too small;
		/// otherwise its extra old entries are cleared. The target keeps its own comparer.
		/// </summary>
		public void CopyTo(SortedList<TKey, TVal> list)
		{
			if (list.keys.Length < count)
			{
				list.keys = new TKey[count];
				list.vals = new TVal[count];
			}
			else if (list.count > count)
			{
				Array.Clear(list.keys, count, list.count - count);
				Array.Clear(list.vals, count, list.count - count);
			}
			Array.Copy(keys, list.keys, count);
			Array.Copy(vals, list.vals, count);
			list.count = count;
		}

		/// <summary>
		/// Removes by key alone, whatever value the pair carries.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Remove(KeyValuePair<TKey, TVal> item)
		{
			return Remove(item.Key);
		}

		public float Sum(Func<KeyValuePair<TKey, TVal>, float> sumFunc)
		{
			float sum = 0f;
			for (int i = 0; i < this.count; i++)
			{
				sum += sumFunc(new KeyValuePair<TKey, TVal>(keys[i], vals[i]));
			}
			return sum;
		}

		public long Sum(Func<KeyValuePair<TKey, TVal>, long> sumFunc)
		{
			long sum = 0L;
			for (int i = 0; i < this.count; i++)
			{
				sum += sumFunc(new KeyValuePair<TKey, TVal>(keys[i], vals[i]));
			}
			return sum;
		}

		public int Sum(Func<KeyValuePair<TKey, TVal>, int> sumFunc)
		{
			int sum = 0;
			for (int i = 0; i < this.count; i++)
			{
				sum += sumFunc(new KeyValuePair<TKey, TVal>(keys[i], vals[i]));
			}
			return sum;
		}
		/// <summary>
		/// Returns a new list, so later changes to this SortedList do not affect it.
		/// </summary>
		public System.Collections.Generic.List<TVal> CloneValues()
		{
			System.Collections.Generic.List<TVal> list = new System.Collections.Generic.List<TVal>(count);
			for (int i = 0; i < count; i++)
			{
				list.Add(this.vals[i]);
			}
			return list;
		}

		public System.Collections.Generic.IEnumerator<KeyValuePair<TKey, TVal>> GetEnumerator()
		{
			return new SortedList<TKey, TVal>.PairValueEnumerator(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new SortedList<TKey, TVal>.PairValueEnumerator(this);
		}
	}
}
