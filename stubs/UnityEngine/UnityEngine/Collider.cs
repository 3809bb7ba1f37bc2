// Stand-in for Unity's UnityEngine.Collider: the base of collision shapes; the server runs no physics.
namespace UnityEngine
{
	public class Collider : Component
	{
	}
}
