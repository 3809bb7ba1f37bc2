// Stand-in for Unity's UnityEngine.CollisionDetectionMode: how a Rigidbody's collisions are found.
namespace UnityEngine
{
	public enum CollisionDetectionMode
	{
		Discrete = 0,
		Continuous = 1,
		ContinuousDynamic = 2,
		ContinuousSpeculative = 3
	}
}
