// Stand-in for Unity's UnityEngine.RuntimePlatform: the platforms a player runs on.
namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXPlayer = 1,
		WindowsPlayer = 2,
		LinuxPlayer = 13
	}
}
