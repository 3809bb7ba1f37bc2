/*
 * Describes an icon shown above an NPC or at a position for a set time, and writes the
 * NPCIndicator client messages. Factory methods build item, progress, missing-item and idle
 * indicators. An instance is written by WriteToNPC or WriteToPosition, which share one data
 * layout, while the health and cancel messages come from static writers that take no instance.
 * Every message begins with the message type and a target byte that selects which fields follow.
 */
using NPC;
using Shared.Networking;
using UnityEngine;
using Welremex;

namespace Shared
{
	public struct IndicatorState
	{
		public ServerTimeSpan TimeToShowIndicator;
		public EIndicatorType Type;
		public ushort ItemType;
		public float ProgressStart;
		public float ProgressUsed;
		public float ProgressTotal;

		public enum EIndicatorType : byte
		{
			None,
			Item,
			MissingItem,
			Idle,
			ItemProgress
		}

		/// <summary>
		/// The target byte values are written straight into messages, so reordering these members
		/// changes the bytes that are sent.
		/// </summary>
		private enum ETarget : byte
		{
			NPCIcon,
			PositionIcon,
			NPCHealth,
			PositionHealth,
			NPCCancel
		}

		public static IndicatorState NewItemIndicator(float seconds, ushort type = 0)
		{
			return NewItemIndicator(ServerTimeSpan.FromSeconds(seconds), type);
		}

		/// <summary>
		/// An item type of 0 means no item, so the result gets type None but keeps its show time.
		/// </summary>
		public static IndicatorState NewItemIndicator(ServerTimeSpan time, ushort type)
		{
			return new IndicatorState
			{
				TimeToShowIndicator = time,
				Type = type == 0 ? EIndicatorType.None : EIndicatorType.Item,
				ItemType = type
			};
		}

		/// <summary>
		/// The progress variant is always ItemProgress, even for item type 0, and it is the only
		/// kind that writes the three progress floats.
		/// </summary>
		public static IndicatorState NewItemIndicator(ServerTimeSpan time, ushort type, float progressStart, float progressUsed, float progressTotal)
		{
			return new IndicatorState
			{
				TimeToShowIndicator = time,
				Type = EIndicatorType.ItemProgress,
				ItemType = type,
				ProgressStart = progressStart,
				ProgressUsed = progressUsed,
				ProgressTotal = progressTotal
			};
		}

		public static IndicatorState NewMissingItemIndicator(float seconds, ushort type)
		{
			return new IndicatorState
			{
				TimeToShowIndicator = ServerTimeSpan.FromSeconds(seconds),
				Type = EIndicatorType.MissingItem,
				ItemType = type
			};
		}

		public static IndicatorState NewIdleIndicator(float seconds)
		{
			return new IndicatorState
			{
				TimeToShowIndicator = ServerTimeSpan.FromSeconds(seconds),
				Type = EIndicatorType.Idle
			};
		}

		public void WriteToNPC(int npcID, ByteBuilder b)
		{
			b.Write(ClientMessageType.NPCIndicator);
			b.Write((byte)ETarget.NPCIcon);
			b.WriteVariable(npcID);
			WriteData(b);
		}

		public void WriteToPosition(Vector3 position, ByteBuilder b)
		{
			b.Write(ClientMessageType.NPCIndicator);
			b.Write((byte)ETarget.PositionIcon);
			b.Write(position);
			WriteData(b);
		}

		private void WriteData(ByteBuilder b)
		{
			b.Write((byte)Type);
			b.Write((float)TimeToShowIndicator.Seconds);
			b.WriteVariable(ItemType);
			// Only ItemProgress appends the progress values, so anything reading this data must
			// branch on the type byte written first.
			if (Type == EIndicatorType.ItemProgress)
			{
				b.Write(ProgressStart);
				b.Write(ProgressUsed);
				b.Write(ProgressTotal);
			}
		}

		/// <summary>
		/// Health messages take raw seconds and a health percentage rather than an IndicatorState.
		/// </summary>
		public static void WriteNewHealthIndicatorNPC(NPCID npcID, float timeToShow, float healthPercentage, ByteBuilder b)
		{
			b.Write(ClientMessageType.NPCIndicator);
			b.Write((byte)ETarget.NPCHealth);
			b.WriteVariable(npcID.id);
			b.Write(timeToShow);
			b.Write(healthPercentage);
		}

		public static void WriteNewHealthIndicatorPosition(Vector3 position, float timeToShow, float healthPercentage, ByteBuilder b)
		{
			b.Write(ClientMessageType.NPCIndicator);
			b.Write((byte)ETarget.PositionHealth);
			b.Write(position);
			b.Write(timeToShow);
			b.Write(healthPercentage);
		}

		/// <summary>
		/// After the target byte, this message carries only the NPC id.
		/// </summary>
		public static void WriteCancelNPCIndicator(NPCID npcID, ByteBuilder b)
		{
			b.Write(ClientMessageType.NPCIndicator);
			b.Write((byte)ETarget.NPCCancel);
			b.WriteVariable(npcID.id);
		}
	}
}
