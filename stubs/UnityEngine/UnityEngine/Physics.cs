// Stand-in for Unity's UnityEngine.Physics: a step moves each non-kinematic Rigidbody's transform by its velocity times the step; no collisions, gravity or drag.
namespace UnityEngine
{
	public static class Physics
	{
		public static void Simulate(float step)
		{
			foreach (GameObject gameObject in GameObject.LiveObjects())
			{
				Rigidbody body = gameObject.GetComponent<Rigidbody>();
				if (body != null && !body.isKinematic)
				{
					body.transform.position += body.velocity * step;
				}
			}
		}
	}
}
