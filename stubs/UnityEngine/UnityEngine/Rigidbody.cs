// Stand-in for Unity's UnityEngine.Rigidbody: a physics body; it keeps what is set, and Physics.Simulate moves it by its velocity.
namespace UnityEngine
{
	public sealed class Rigidbody : Component
	{
		public float mass { get; set; } = 1f;

		public float drag { get; set; }

		public float angularDrag { get; set; } = 0.05f;

		public bool useGravity { get; set; } = true;

		public bool isKinematic { get; set; }

		public CollisionDetectionMode collisionDetectionMode { get; set; }

		public Vector3 centerOfMass { get; set; }

		public Vector3 velocity { get; set; }

		public Quaternion rotation
		{
			get
			{
				return transform.rotation;
			}
			set
			{
				transform.rotation = value;
			}
		}

		public void MoveRotation(Quaternion rot)
		{
			rotation = rot;
		}

		public void AddForce(Vector3 force, ForceMode mode)
		{
			switch (mode)
			{
				case ForceMode.VelocityChange:
					velocity += force;
					break;
				case ForceMode.Impulse:
					velocity += force / mass;
					break;
				case ForceMode.Acceleration:
					velocity += force * Time.fixedDeltaTime;
					break;
				default:
					velocity += force * (Time.fixedDeltaTime / mass);
					break;
			}
		}

		/// <summary>
		/// This always gives false, while Unity gives true once the body has come to rest and been
		/// put to sleep.
		/// </summary>
		public bool IsSleeping()
		{
			return false;
		}

		public void WakeUp()
		{
		}
	}
}
