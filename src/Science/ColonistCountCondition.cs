/*
 * Research condition met once the colony's summed follower count reaches Threshold; it consumes
 * nothing and is written as a type byte followed by the threshold.
 */
using Shared;
using Welremex;

namespace Science
{
	public class ColonistCountCondition : IResearchableCondition
	{
		public int Threshold;

		public bool IsConditionMet(IResearchable researchable, ColonyScienceState manager)
		{
			return manager.Colony.FollowerCountSum >= Threshold;
		}

		public void ConsumeCondition(IResearchable researchable, ColonyGroup manager)
		{
		}

		public void WriteTo(ByteBuilder b)
		{
			b.Write((byte)EConditionMessageType.ColonistThreshold);
			b.WriteVariable(Threshold);
		}
	}
}
