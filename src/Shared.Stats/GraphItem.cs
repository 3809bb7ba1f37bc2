/*
 * A rolling series of at most 360 integer samples for one statistic, oldest first. RecordSample
 * overwrites the last sample while the version byte stays the same and appends when it changes;
 * appending past 360 shifts out the oldest sample. PadToSampleCount and AddSum line series up at
 * their newest end, so adding a short series to a longer one changes only the newest samples.
 * Serialize writes the count and then each sample; Deserialize reads the same layout and keeps
 * only the newest 360.
 */
using System;
using Welremex;
using Math = System.Math;

namespace Shared.Stats
{
	public struct GraphItem
	{
		public const int MaxSampleCount = 360;

		private int[] samples;
		private int sampleCount;
		/// <summary>
		/// Held as an int so that -1 can mean no version has been seen; a byte version never equals
		/// -1.
		/// </summary>
		private int lastVersion;

		public GraphItem(int value, byte version)
		{
			samples = new int[4];
			samples[0] = value;
			sampleCount = 1;
			lastVersion = version;
		}

		public int SampleCount
		{
			get { return sampleCount; }
		}

		public void RecordSample(int value, byte version)
		{
			if (sampleCount > 0 && lastVersion == version)
			{
				samples[sampleCount - 1] = value;
			}
			else
			{
				Append(value);
			}
			lastVersion = version;
		}

		public void AddToLastSample(int amount)
		{
			if (sampleCount == 0)
			{
				Append(amount);
				// Setting -1 makes the next RecordSample append a new sample instead of
				// overwriting this one.
				lastVersion = -1;
			}
			else
			{
				samples[sampleCount - 1] += amount;
			}
		}

		public void PadToSampleCount(int count)
		{
			int target = Math.Min(count, MaxSampleCount);
			if (sampleCount >= target)
			{
				return;
			}
			// Padding goes at the front: existing samples move to the end and the new leading
			// slots are zero. Example: [5,7] padded to 4 becomes [0,0,5,7].
			int[] padded = new int[Math.Max(target, 4)];
			if (sampleCount > 0)
			{
				Array.Copy(samples, 0, padded, target - sampleCount, sampleCount);
			}
			samples = padded;
			sampleCount = target;
		}

		public void AddSum(GraphItem other)
		{
			if (other.sampleCount == 0)
			{
				return;
			}
			PadToSampleCount(other.sampleCount);
			// Example: with 5 samples here and 3 in other, other's samples are added into indices
			// 2 to 4.
			int offset = sampleCount - other.sampleCount;
			for (int i = 0; i < other.sampleCount; i++)
			{
				samples[offset + i] += other.samples[i];
			}
		}

		public GraphItem Clone()
		{
			// A struct copy shares the same array, so the array is cloned to keep the two series
			// independent.
			GraphItem clone = this;
			if (samples != null)
			{
				clone.samples = (int[])samples.Clone();
			}
			return clone;
		}

		public void Serialize(EGraphType graphType, ByteBuilder b)
		{
			b.WriteVariable((int)graphType);
			Serialize(b);
		}

		public void Serialize(ByteBuilder b)
		{
			b.WriteVariable(sampleCount);
			for (int i = 0; i < sampleCount; i++)
			{
				b.WriteVariable(samples[i]);
			}
		}

		public void Deserialize(ByteReader r)
		{
			int count = Math.Max(0, r.ReadVariableInt());
			// Example: 400 incoming samples skip the first 40 and keep the newest 360; every value
			// is still read so the reader ends after this series.
			int skipped = Math.Max(0, count - MaxSampleCount);
			samples = new int[Math.Max(count - skipped, 4)];
			for (int i = 0; i < count; i++)
			{
				int value = r.ReadVariableInt();
				if (i >= skipped)
				{
					samples[i - skipped] = value;
				}
			}
			sampleCount = count - skipped;
			lastVersion = -1;
		}

		private void Append(int value)
		{
			if (samples == null)
			{
				samples = new int[4];
			}
			if (sampleCount >= MaxSampleCount)
			{
				// At capacity, the oldest sample is dropped by shifting every sample one slot
				// left.
				Array.Copy(samples, 1, samples, 0, sampleCount - 1);
				samples[sampleCount - 1] = value;
				return;
			}
			if (sampleCount == samples.Length)
			{
				// The array doubles in size as it fills, up to 360 entries.
				Array.Resize(ref samples, Math.Min(samples.Length * 2, MaxSampleCount));
			}
			samples[sampleCount++] = value;
		}
	}
}
