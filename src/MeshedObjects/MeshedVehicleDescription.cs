/*
 * Describes how a player rides a meshed object: seat offset, whether block editing is allowed,
 * rotation multiplier and forced crouch. WriteTo writes these after the object ID and type index.
 */
using UnityEngine;
using Welremex;

namespace MeshedObjects
{
	public struct MeshedVehicleDescription
	{
		public ClientMeshedObject Object;
		public Vector3 PlayerOffset;
		public bool AllowPlayerEditingBlocks;
		public float PlayerRotationMultiplier;
		public bool ForceCrouch;

		public bool IsValid
		{
			// MeshedObjectID.GetNew starts at 1, so a default description with ID 0 counts as
			// invalid.
			get { return Object.ObjectID.ID > 0; }
		}

		/// <summary>
		/// Defaults to a rotation multiplier of 1 and no forced crouch.
		/// </summary>
		public MeshedVehicleDescription(ClientMeshedObject obj, Vector3 playerOffset, bool allowPlayerEditingBlocks) : this(obj, playerOffset, allowPlayerEditingBlocks, 1f, false)
		{
		}

		public MeshedVehicleDescription(ClientMeshedObject obj, Vector3 playerOffset, bool allowPlayerEditingBlocks, float playerRotationMultiplier, bool forceCrouch)
		{
			Object = obj;
			PlayerOffset = playerOffset;
			AllowPlayerEditingBlocks = allowPlayerEditingBlocks;
			PlayerRotationMultiplier = playerRotationMultiplier;
			ForceCrouch = forceCrouch;
		}

		public void WriteTo(ByteBuilder b)
		{
			b.WriteVariable(Object.ObjectID.ID);
			b.WriteVariable(Object.Type.Index);
			b.Write(PlayerOffset);
			b.Write(AllowPlayerEditingBlocks);
			b.Write(PlayerRotationMultiplier);
			b.Write(ForceCrouch);
		}
	}
}
