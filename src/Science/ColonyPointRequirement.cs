/*
 * Research condition that needs at least PointCost colony points; meeting it deducts those points
 * through TryTakePoints, and it is written as a type byte followed by the cost.
 */
using Shared;
using Welremex;

namespace Science
{
	public class ColonyPointRequirement : IResearchableCondition
	{
		public long PointCost;

		public bool IsConditionMet(IResearchable researchable, ColonyScienceState manager)
		{
			return manager.Colony.ColonyPoints >= PointCost;
		}

		public void ConsumeCondition(IResearchable researchable, ColonyGroup manager)
		{
			manager.TryTakePoints(PointCost);
		}

		public void WriteTo(ByteBuilder b)
		{
			b.Write((byte)EConditionMessageType.ColonyPointRequirement);
			b.WriteVariable(PointCost);
		}
	}
}
