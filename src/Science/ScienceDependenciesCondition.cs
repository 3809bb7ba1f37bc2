/*
 * Research condition met only when every listed dependency key is completed, so an empty list is
 * always met. It consumes nothing and writes only a Skip marker, because
 * AbstractResearchable.WriteTo already sends the dependency indices in a block of their own.
 */
using System.Collections.Generic;
using Shared;
using Welremex;

namespace Science
{
	public class ScienceDependenciesCondition : IResearchableCondition
	{
		public List<string> Dependencies = new List<string>();

		public bool IsConditionMet(IResearchable researchable, ColonyScienceState manager)
		{
			for (int i = 0; i < Dependencies.Count; i++)
			{
				if (!new ScienceKey(Dependencies[i]).IsCompleted(manager))
				{
					return false;
				}
			}
			return true;
		}

		public void ConsumeCondition(IResearchable researchable, ColonyGroup manager)
		{
		}

		public void WriteTo(ByteBuilder b)
		{
			b.Write((byte)EConditionMessageType.Skip);
		}
	}
}
