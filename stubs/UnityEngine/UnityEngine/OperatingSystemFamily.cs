// Stand-in for Unity's UnityEngine.OperatingSystemFamily: the kinds of operating system.
namespace UnityEngine
{
	public enum OperatingSystemFamily
	{
		Other = 0,
		MacOSX = 1,
		Windows = 2,
		Linux = 3
	}
}
