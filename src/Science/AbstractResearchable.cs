/*
 * Base for research entries whose completion depends on a list of conditions, and which write
 * themselves out for clients. AreConditionsMet tests every condition against the colony's science
 * state. TryTriggerConditions repeats that test and then calls ConsumeCondition on each condition
 * only if all of them pass, so no cost is taken from a set that is only partly met. WriteTo emits
 * the key index, key string, sort weight, dependency indices, icon, each condition and the client
 * unlocks in a fixed order that the reading side must follow.
 */
using System.Collections.Generic;
using Shared;
using Welremex;

namespace Science
{
	public abstract class AbstractResearchable : IResearchable
	{
		public List<IResearchableCondition> Conditions = new List<IResearchableCondition>();

		public float SortWeight;

		public ScienceKey AssignedKey { get; set; }

		public abstract string GetKey();

		public abstract FileTable.FileID GetIcon();

		public abstract void OnResearchComplete(ColonyScienceState manager, EResearchCompletionReason reason);

		public abstract IList<ScienceUnlockClient> GetClientUnlocks();

		/// <summary>
		/// With an empty Conditions list this returns true, so such an entry can always be
		/// triggered.
		/// </summary>
		public virtual bool AreConditionsMet(ColonyScienceState manager)
		{
			for (int i = 0; i < Conditions.Count; i++)
			{
				if (!Conditions[i].IsConditionMet(this, manager))
				{
					return false;
				}
			}
			return true;
		}

		public virtual bool TryTriggerConditions(ColonyGroup colony)
		{
			if (!AreConditionsMet(colony.ScienceData))
			{
				return false;
			}
			for (int i = 0; i < Conditions.Count; i++)
			{
				Conditions[i].ConsumeCondition(this, colony);
			}
			return true;
		}

		/// <summary>
		/// Returns the first condition that is a T; when none matches, val is default and the
		/// result is false.
		/// </summary>
		public bool TryGetCondition<T>(out T val) where T : IResearchableCondition
		{
			for (int i = 0; i < Conditions.Count; i++)
			{
				if (Conditions[i] is T condition)
				{
					val = condition;
					return true;
				}
			}
			val = default;
			return false;
		}

		public virtual void WriteTo(ByteBuilder b)
		{
			b.WriteVariable(AssignedKey.Index);
			b.Write(GetKey());
			b.Write(SortWeight);

			// Dependencies go out as key indices in their own block; an entry with no dependency
			// condition writes a count of zero.
			if (TryGetCondition(out ScienceDependenciesCondition dependencies))
			{
				b.WriteVariable((uint)dependencies.Dependencies.Count);
				for (int i = 0; i < dependencies.Dependencies.Count; i++)
				{
					b.WriteVariable(new ScienceKey(dependencies.Dependencies[i]).Index);
				}
			}
			else
			{
				b.WriteVariable(0u);
			}

			b.WriteVariable(GetIcon().value);

			b.Write((byte)Conditions.Count);
			for (int i = 0; i < Conditions.Count; i++)
			{
				Conditions[i].WriteTo(b);
			}

			IList<ScienceUnlockClient> unlocks = GetClientUnlocks();
			// A null unlock list is written as zero unlocks.
			int unlockCount = unlocks == null ? 0 : unlocks.Count;
			b.WriteVariable((uint)unlockCount);
			for (int i = 0; i < unlockCount; i++)
			{
				b.Write((byte)unlocks[i].UnlockType);
				b.WriteVariable(unlocks[i].Payload);
			}
		}
	}
}
