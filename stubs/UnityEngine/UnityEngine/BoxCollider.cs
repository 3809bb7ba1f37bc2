// Stand-in for Unity's UnityEngine.BoxCollider: a box collision shape; the server runs no physics, it only keeps what is set.
namespace UnityEngine
{
	public sealed class BoxCollider : Collider
	{
		public Vector3 center { get; set; }

		public Vector3 size { get; set; } = Vector3.one;
	}
}
