/*
 * Condition that is checked against ColonyScienceState, consumed against a ColonyGroup and
 * serialized with a ByteBuilder.
 */
namespace Science;

public interface IResearchableCondition
{
	bool IsConditionMet(IResearchable researchable, ColonyScienceState manager);

	void ConsumeCondition(IResearchable researchable, ColonyGroup manager);

	void WriteTo(Welremex.ByteBuilder b);
}
