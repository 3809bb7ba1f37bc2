// Stand-in for Unity's Unity.Profiling.ProfilerMarker: a named profiler marker; the server records no profile.
namespace Unity.Profiling
{
	public struct ProfilerMarker
	{
		public ProfilerMarker(string name)
		{
		}
	}
}
