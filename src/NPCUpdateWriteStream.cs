/*
 * Packs NPC updates for one target player into a byte packet, encoding values as deltas so that
 * repeated values cost little. Each Queue method first calls CheckState. CheckState flushes when
 * the next entry could overflow MAX_SIZE, and it opens a new packet when none is open. Opening a
 * packet writes the message type and the target's voxel position, and it resets all delta state.
 * Each entry starts with a header byte: its top five bits pick the entry type and its low three
 * bits flag which optional fields follow.
 */
using System.Runtime.CompilerServices;
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace Networking
{
	public struct NPCUpdateWriteStream
	{
		public readonly ByteBuilder queuedBytes;
		public readonly Players.Player target;
		bool hasPacket;
		Vector3Int centralPosition;
		// only sending so can use relative ids
		int lastSentID;
		// last 3 fields are in a compression pool
		ushort lastNPCType;
		sbyte lastRotation;
		byte lastSpeed;

		/// <summary>
		/// Type values are multiples of 8, so they use only the MaskTypes bits and leave the three
		/// MaskFlags bits free. End sets every type bit, so no type combined with flags equals it.
		/// </summary>
		enum EHeader : byte
		{
			// types
			FullPositionInt = 0,
			FullPositionFloat = 8,
			Removal = 16,
			Ragdoll = 24,
			RagdollForce = 32,
			// end
			End = 0b_1111_1000,
			// masks
			MaskTypes = 0b_1111_1000,
			MaskFlags = 0b_000_000_111,
			FlagRotation = 0b_001,
			FlagType = 0b_010,
			FlagSpeed = 0b_100,
		}

		const int MAX_SIZE = 0x8000;

		public NPCUpdateWriteStream(Players.Player target)
		{
			this.queuedBytes = new ByteBuilder();
			this.target = target;
			lastSentID = 0;
			centralPosition = default;
			hasPacket = false;

			lastNPCType = 0;
			lastSpeed = 0;
			lastRotation = 0;
		}

		public void QueueNPCPositionBasic(NPC.NPCType npcType, NPC.NPCID npcID, NPC.NPCSpeed speed, Vector3Int position, Vector2 normalizedDirection)
		{
			CheckState(50);
			// Atan2 returns -PI to PI, so the scaled value runs from -120 to 120 and fits an
			// sbyte. For example, direction (0, 1) gives PI/2, which becomes 60.
			const float TO_CIRCLE = 120f / Mathf.PI;
			sbyte rotationByte = (sbyte)Mathf.RoundToInt(Mathf.Atan2(normalizedDirection.y, normalizedDirection.x) * TO_CIRCLE);

			EHeader header = EHeader.FullPositionInt;
			// The header byte is reserved now and overwritten at the end, because its flag bits
			// depend on the optional fields written below.
			int queueHeaderIndex = queuedBytes.Length;
			queuedBytes.Write((byte)0); // will be filled in later, end of this method

			if (npcType.Type != lastNPCType)
			{
				lastNPCType = npcType.Type;
				queuedBytes.WriteVariable(npcType.Type);
				header |= EHeader.FlagType;
			}

			// IDs are sent as the difference from the previous entry's ID, so IDs 10 then 13 are
			// written as 10 then 3.
			int idDifference = npcID.id - lastSentID;
			lastSentID = npcID.id;

			queuedBytes.WriteVariable(idDifference);
			// The position is sent relative to the target's voxel position, which was captured
			// when the packet was opened.
			Vector3Int differencePos = position - centralPosition;
			queuedBytes.WriteVariable(differencePos.x);
			queuedBytes.WriteVariable(differencePos.y);
			queuedBytes.WriteVariable(differencePos.z);

			if (rotationByte != lastRotation)
			{
				lastRotation = rotationByte;
				queuedBytes.Write(rotationByte);
				header |= EHeader.FlagRotation;
			}

			if (speed.ValueByte != lastSpeed)
			{
				lastSpeed = speed.ValueByte;
				queuedBytes.Write(speed.ValueByte);
				header |= EHeader.FlagSpeed;
			}

			queuedBytes.Array[queueHeaderIndex] = (byte)header;
		}

		public void QueueNPCPositionFull(NPC.NPCType npcType, NPC.NPCID npcID, NPC.NPCSpeed speed, Vector3 position, Quaternion rotation)
		{
			CheckState(50);

			// Each quaternion component in -1 to 1 maps to 0 to 254.
			byte rotX = (byte)((rotation.x + 1f) * 127f);
			byte rotY = (byte)((rotation.y + 1f) * 127f);
			byte rotZ = (byte)((rotation.z + 1f) * 127f);
			byte rotW = (byte)((rotation.w + 1f) * 127f);

			queuedBytes.Write((byte)EHeader.FullPositionFloat);

			// Type and speed are always written here, and lastNPCType, lastRotation and lastSpeed
			// stay untouched; only lastSentID advances.
			queuedBytes.WriteVariable(npcType.Type);
			int idDifference = npcID.id - lastSentID;
			lastSentID = npcID.id;

			queuedBytes.WriteVariable(idDifference);

			queuedBytes.Write(position.x);
			queuedBytes.Write(position.y);
			queuedBytes.Write(position.z);

			queuedBytes.Write(rotX);
			queuedBytes.Write(rotY);
			queuedBytes.Write(rotZ);
			queuedBytes.Write(rotW);

			queuedBytes.Write(speed.ValueByte);
		}

		public void QueueNPCRemoval(NPC.NPCID id)
		{
			CheckState(10);

			queuedBytes.Write((byte)EHeader.Removal);
			int idDifference = id.id - lastSentID;
			lastSentID = id.id;
			queuedBytes.WriteVariable(idDifference);
		}

		public void QueueNPCRagdoll(NPC.NPCID id, Vector3? force)
		{
			if (force != null)
			{
				CheckState(25);
				queuedBytes.Write((byte)EHeader.RagdollForce);
				int idDifference = id.id - lastSentID;
				lastSentID = id.id;
				queuedBytes.WriteVariable(idDifference);
				// The force is scaled by 100 before it becomes a Vector3Int, so a component of 1.5
				// is sent as 150.
				queuedBytes.WriteVariable(new Vector3Int(force.Value * 100f));
			}
			else
			{
				CheckState(10);
				queuedBytes.Write((byte)EHeader.Ragdoll);
				int idDifference = id.id - lastSentID;
				lastSentID = id.id;
				queuedBytes.WriteVariable(idDifference);
			}
		}

		public void QueueNPCRagdollForce(NPC.NPCID id, Vector3 force)
		{
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void CheckState(int expectedByteSize)
		{
			// FlushIfNotEmpty clears hasPacket only when it actually sends, and the check below
			// then opens a fresh packet.
			if (queuedBytes.Length + expectedByteSize > MAX_SIZE)
				FlushIfNotEmpty();
			if (!hasPacket)
				SetupNewPacket();
		}

		void SetupNewPacket()
		{
			lastSentID = 0;
			hasPacket = true;
			centralPosition = target.VoxelPosition;
			lastNPCType = 0;
			lastSpeed = 0;
			lastRotation = 0;

			queuedBytes.Reset();
			queuedBytes.Write(Shared.Networking.ClientMessageType.NPCStream);
			queuedBytes.WriteVariable(centralPosition);
		}

		public bool FlushIfNotEmpty()
		{
			// Returns false without sending while the connection is not ready, and the queued
			// bytes are kept.
			if (!target.IsConnectionReady)
				return false;
			if (queuedBytes.Length > 1)
			{
				// End follows the last entry. Resetting the buffer and clearing hasPacket make the
				// next Queue call open a new packet.
				queuedBytes.Write((byte)EHeader.End);
				NetworkWrapper.Send(queuedBytes, target);
				queuedBytes.Reset();
				hasPacket = false;
			}
			return true;
		}
	}
}
