// Stand-in for Unity's Unity.Collections.NativeLeakDetectionMode: whether native allocations are watched for leaks.
namespace Unity.Collections
{
	public enum NativeLeakDetectionMode
	{
		Disabled = 1,
		Enabled = 2,
		EnabledWithStackTrace = 3
	}
}
