/// <summary>
/// Outcome codes of a server block change; callers here retry on ChunkNotReady and treat other
/// non-Success results as failure.
/// </summary>
public enum EServerChangeBlockResult : byte
{
	None,
	Success,
	ChunkNotReady,
	UnexpectedOldType,
	CancelledByCallback,
	IsRestricted,
	IsNotClaimed,
	PlayerNotInColony
}
