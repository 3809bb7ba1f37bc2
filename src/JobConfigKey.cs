/*
 * Value key naming one job configuration by colony group, NPC type and config index, and used to
 * look up job config groups. Equality and hashing both use ColonyGroupID.Value and NPCType.Type,
 * so separately built keys match.
 */
using System;
using NPC;

public struct JobConfigKey : IEquatable<JobConfigKey>
{
	public ColonyGroupID ColonyGroupID;
	public NPCType NPCType;
	public ushort ConfigIndex;

	public JobConfigKey(ColonyGroupID colonyGroupID, NPCType npcType, ushort configIndex)
	{
		ColonyGroupID = colonyGroupID;
		NPCType = npcType;
		ConfigIndex = configIndex;
	}

	public bool Equals(JobConfigKey other)
	{
		return ColonyGroupID.Value == other.ColonyGroupID.Value && NPCType.Type == other.NPCType.Type && ConfigIndex == other.ConfigIndex;
	}

	public override bool Equals(object obj)
	{
		return obj is JobConfigKey other && Equals(other);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(ColonyGroupID.Value, NPCType.Type, ConfigIndex);
	}
}
