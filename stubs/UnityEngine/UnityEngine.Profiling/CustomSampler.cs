// Stand-in for Unity's UnityEngine.Profiling.CustomSampler: a named profiler sample; the server records no profile.
namespace UnityEngine.Profiling
{
	public sealed class CustomSampler
	{
		private CustomSampler()
		{
		}

		public static CustomSampler Create(string name, bool collectGpuData = false)
		{
			return new CustomSampler();
		}
	}
}
