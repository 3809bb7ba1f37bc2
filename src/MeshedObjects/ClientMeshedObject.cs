/*
 * Identifies a client-drawn meshed object by type and ID and sends update messages to nearby
 * players. Both messages start with the message type, object ID, type index and a removal flag.
 * False is followed by position, rotation, timing and interpolation settings; true ends the
 * message.
 */
using Shared.Networking;
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

namespace MeshedObjects
{
	public struct ClientMeshedObject
	{
		public MeshedObjectType Type;
		public MeshedObjectID ObjectID;

		public ClientMeshedObject(MeshedObjectType type, MeshedObjectID objectID)
		{
			Type = type;
			ObjectID = objectID;
		}

		public void SendMoveToInterpolatedRenderDistance(Vector3 position, Quaternion rotation, MeshedObjectTypeSettings settings, int deltaMilliseconds)
		{
			using (ByteBuilder b = ByteBuilder.Get())
			{
				b.Write(ClientMessageType.MeshedObjectUpdate);
				b.WriteVariable(ObjectID.ID);
				b.WriteVariable(Type.Index);
				b.Write(false);
				b.Write(position);
				b.Write(rotation);
				b.WriteVariable(deltaMilliseconds);
				b.Write(settings.InterpolationLooseness);
				b.Write(settings.TimeoutSeconds);
				// The target type's update radius limits who receives this.
				Players.SendToNearbyDrawDistance(new Vector3Int(position), b, GetSendRadius(settings));
			}
		}

		public void SendRemoval(Vector3 position)
		{
			using (ByteBuilder b = ByteBuilder.Get())
			{
				b.Write(ClientMessageType.MeshedObjectUpdate);
				b.WriteVariable(ObjectID.ID);
				b.WriteVariable(Type.Index);
				b.Write(true);
				Players.SendToNearbyDrawDistance(new Vector3Int(position), b, GetSendRadius(Type.Settings));
			}
		}

		/// <summary>
		/// A radius of zero or below means no limit, sent as int.MaxValue.
		/// </summary>
		static int GetSendRadius(MeshedObjectTypeSettings settings)
		{
			return settings.sendUpdateRadius > 0 ? settings.sendUpdateRadius : int.MaxValue;
		}
	}
}
