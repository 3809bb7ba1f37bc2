/// <summary>
/// Three outcomes of setting a block: success, a not-ready chunk, or an unexpected old type.
/// </summary>
public enum ESetBlockResult
{
	Success,
	ChunkNotReady,
	UnexpectedOldType
}
