/*
 * Pairs rotated bounds with a collider ID; the one-argument constructor uses -1.
 */
namespace MeshedObjects
{
	public struct ObjectCollider
	{
		public RotatedBounds Bounds;
		public int ColliderID;

		public ObjectCollider(RotatedBounds bounds) : this(bounds, -1)
		{
		}

		public ObjectCollider(RotatedBounds bounds, int colliderID)
		{
			Bounds = bounds;
			ColliderID = colliderID;
		}
	}
}
