// Stand-in for Unity's Unity.Burst.OptimizeFor: what Burst compiles for; a marker value here.
namespace Unity.Burst
{
	public enum OptimizeFor
	{
		Default = 0,
		Performance = 1,
		Size = 2,
		FastCompilation = 3,
		Balanced = 4
	}
}
