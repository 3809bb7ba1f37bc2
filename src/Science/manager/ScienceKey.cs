using Welremex;
using System;
using System.Collections.Generic;

namespace Science
{
    /// <summary>
    /// Struct defining an index into a <see cref="IResearchable"/>.
    /// </summary>
    public struct ScienceKey : IComparable<ScienceKey>, IEquatable<ScienceKey>
    {
        /// <summary>
        /// Gets the index into the science.
        /// </summary>
        /// <value>The index.</value>
        public uint Index
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="T:Science.ScienceKey"/> is valid.
        /// </summary>
        /// <value><c>true</c> if is valid; otherwise, <c>false</c>.</value>
        public bool IsValid
        {
            get
            {
                // Index 0 is reserved for the invalid key, and the string constructor falls back
                // to it.
                return Index != 0;
            }
        }

        /// <summary>
        /// Gets the <see cref="IResearchable"/> that this index represents 
        /// </summary>
        /// <returns>The researchable.</returns>
        public IResearchable Researchable
        {
            get
            {
                // Returns null for keys that are not in the mapping.
                return ServerManager.ScienceManager.ScienceKeyToResearchableMapping.GetValueOrDefault(this);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Science.ScienceKey"/> struct from an index.
        /// </summary>
        /// <param name="index">Index.</param>
        public ScienceKey(uint index)
        {
            this.Index = index;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Science.ScienceKey"/> struct from a <see cref="string"/> key.
        /// </summary>
        /// <param name="key">Key.</param>
        public ScienceKey(string key)
        {
            // If the science manager does not exist yet, the key is logged and left invalid.
            if (ServerManager.ScienceManager == null)
            {
                Log.WriteError("Trying to use sciencekey too early; science not registered yet! Key: " + key);
                Index = 0;
                return;
            }
            // Unknown strings map to index 0 instead of throwing.
            Index = ServerManager.ScienceManager.ScienceStringToKeyMapping.GetValueOrDefault(key, new ScienceKey(0)).Index;
        }

        /// <summary>
        /// Gets if the given <see cref="ColonyScienceState"/> has completed this science.
        /// </summary>
        /// <returns><c>true</c>, if completed, <c>false</c> otherwise.</returns>
        public bool IsCompleted(ColonyScienceState colonyScience)
        {
            // The invalid key never counts as completed, even if it is in the set.
            return IsValid && colonyScience.CompletedScience.Contains(this);
        }

        /// <summary>
        /// Compares the index to another index.
        /// </summary>
        /// <returns>The comparison result.</returns>
        /// <param name="other">Other key.</param>
        public int CompareTo(ScienceKey other)
        {
            return Index.CompareTo(other.Index);
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:Science.ScienceKey"/> is equal to the current <see cref="T:Science.ScienceKey"/>.
        /// </summary>
        /// <param name="other">The <see cref="T:Science.ScienceKey"/> to compare with the current <see cref="T:Science.ScienceKey"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="T:Science.ScienceKey"/> is equal to the current
        /// <see cref="T:Science.ScienceKey"/>; otherwise, <c>false</c>.</returns>
        public bool Equals(ScienceKey other)
        {
            // Equality, ordering and hashing all use only Index, so keys built from a string or
            // from a uint with the same index are interchangeable.
            return Index == other.Index;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:Science.ScienceKey"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:Science.ScienceKey"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="T:System.Object"/> is equal to the current
        /// <see cref="T:Science.ScienceKey"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return Equals((ScienceKey)obj);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="T:Science.ScienceKey"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            return Index.GetHashCode();
        }
    }
}
