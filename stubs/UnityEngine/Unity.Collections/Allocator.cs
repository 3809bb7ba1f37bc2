// Stand-in for Unity's Unity.Collections.Allocator: the kinds of native memory.
namespace Unity.Collections
{
	public enum Allocator
	{
		Invalid = 0,
		None = 1,
		Temp = 2,
		TempJob = 3,
		Persistent = 4
	}
}
