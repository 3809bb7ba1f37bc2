/*
 * Keeps two-block beds in sync. The constructor scans all item types for bed parts whose names end
 * in an axis and a sign. It pairs each head with the foot of the same base type that faces the
 * opposite way, and records each pair in both directions. When a head is placed, OnChangedWithType
 * places the matching foot one block along the head's rotation and attaches a Bed entity at the
 * head position to the placing colony. Removing either half removes the other half and the entity.
 * On chunk load only head positions rebuild entities, reading back the colony id that
 * Bed.SerializeToBytes wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NPC;
using Welremex;
using UnityEngine;

namespace BlockEntities.Implementations
{
	/// <summary>
	/// Registered for every paired head and foot type. Bed entities are created only at head
	/// positions, and the foot is handled as the head's partner rather than carrying its own
	/// entity.
	/// </summary>
	[BlockEntityAutoLoader]
	public class BedTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
	{
		/// <summary>
		/// Heads and feet interleaved in pair order, so the length is twice the pair count. Four
		/// paired rotations of one bed give eight entries.
		/// </summary>
		public ItemTypes.ItemType[] Types { get; }

		/// <summary>
		/// Item index and rotation of each head type, consulted on load to decide which positions
		/// get a Bed entity.
		/// </summary>
		private (ushort, EBedRotation)[] HeaderTypes { get; }

		public IEnumerable<ItemTypes.ItemType> TypesToRegister
		{
			get
			{
				return this.Types;
			}
		}

		/// <summary>
		/// Head type to foot type, filled only by the constructor's pairing.
		/// </summary>
		public Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> HeadersAndFooters { get; set; } = new Dictionary<ItemTypes.ItemType, ItemTypes.ItemType>();

		/// <summary>
		/// Inverse of HeadersAndFooters (foot type to head type), so a lookup can start from either
		/// half.
		/// </summary>
		public Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> FootersAndHeaders { get; set; } = new Dictionary<ItemTypes.ItemType, ItemTypes.ItemType>();

		public BedTracker()
		{
			// Collects candidate parts. Each needs a bedpart entry, a name ending in a recognised
			// axis and sign, and a parent type, which is used below to group parts of the same
			// bed.
			Dictionary<string, ItemTypes.ItemType> bedParts = new Dictionary<string, ItemTypes.ItemType>();
			foreach (ItemTypes.ItemType itemType in ItemTypes._TypeByUShort.Values)
			{
				if (itemType.CustomDataNode != null && itemType.CustomDataNode.ContainsKey("bedpart") && GetRotation(itemType.Name) != EBedRotation.Unknown && !(itemType.ParentItemType == null))
				{
					bedParts.Add(itemType.Name, itemType);
				}
			}
			foreach (KeyValuePair<string, ItemTypes.ItemType> part in bedParts)
			{
				string partKind;
				// Parts whose bedpart value cannot be read as a string are skipped without
				// pairing.
				if (!Welremex.Extensions.TryGetAs<string>(part.Value.CustomDataNode, "bedpart", out partKind))
				{
					continue;
				}
				// Matching uses the grandparent type when present, else the parent, so rotated
				// variants of one bed compare equal.
				ItemTypes.ItemType baseType = part.Value.ParentItemType;
				baseType = baseType.ParentItemType ?? baseType;
				EBedRotation rotation = GetRotation(part.Key);
				if (rotation == EBedRotation.Unknown)
				{
					Welremex.Log.WriteWarning("Unexpected rotation for bedpart type " + part.Key);
					continue;
				}
				EBedRotation oppositeRotation = GetOppositeRotation(rotation);
				// Searches for the partner: same base type, opposite rotation and the
				// complementary kind, with foot and head compared case-insensitively. The first
				// match wins by break, so a head ending in x+ pairs with a foot ending in x-.
				foreach (KeyValuePair<string, ItemTypes.ItemType> otherPart in bedParts)
				{
					if (GetRotation(otherPart.Key) != oppositeRotation)
					{
						continue;
					}
					ItemTypes.ItemType otherBaseType = otherPart.Value.ParentItemType;
					otherBaseType = otherBaseType.ParentItemType ?? otherBaseType;
					string otherPartKind;
					if (baseType == otherBaseType && Welremex.Extensions.TryGetAs<string>(otherPart.Value.CustomDataNode, "bedpart", out otherPartKind))
					{
						if (string.Equals(partKind, "foot", StringComparison.OrdinalIgnoreCase) && string.Equals(otherPartKind, "head", StringComparison.OrdinalIgnoreCase))
						{
							this.HeadersAndFooters[otherPart.Value] = part.Value;
							this.FootersAndHeaders[part.Value] = otherPart.Value;
							break;
						}
						if (string.Equals(partKind, "head", StringComparison.OrdinalIgnoreCase) && string.Equals(otherPartKind, "foot", StringComparison.OrdinalIgnoreCase))
						{
							this.HeadersAndFooters[part.Value] = otherPart.Value;
							this.FootersAndHeaders[otherPart.Value] = part.Value;
							break;
						}
					}
				}
			}
			// Flattens each head/foot pair into two consecutive slots.
			this.Types = new ItemTypes.ItemType[this.HeadersAndFooters.Count * 2];
			int index = 0;
			foreach (KeyValuePair<ItemTypes.ItemType, ItemTypes.ItemType> pair in this.HeadersAndFooters)
			{
				this.Types[index] = pair.Key;
				index++;
				this.Types[index] = pair.Value;
				index++;
			}
			this.HeaderTypes = this.HeadersAndFooters.Keys.Select((ItemTypes.ItemType type) => (type.ItemIndex, GetRotation(type.Name))).ToArray();
		}

		/// <summary>
		/// Steps one block along the given block's own rotation. It outputs the partner type by
		/// trying the foot-to-head map first, then head-to-foot; otherBlock stays null if the type
		/// is in neither. Because the halves have opposite rotations, stepping from either reaches
		/// the other: a head ending in x+ at (5,0,5) points to (6,0,5), and the foot there, ending
		/// in x-, points back to (5,0,5).
		/// </summary>
		public Welremex.Vector3Int GetPositionOfOtherBedBlock(Welremex.Vector3Int bedBlockPos, ItemTypes.ItemType blockType, out ItemTypes.ItemType otherBlock)
		{
			EBedRotation rotation = GetRotation(blockType.Name);
			// An unknown rotation returns the input position with a null partner, which callers
			// treat as no bed.
			if (rotation == EBedRotation.Unknown)
			{
				Welremex.Log.WriteWarning("Called GetPositionOfOtherBedBlock with non-rotated-bed-type?");
				otherBlock = null;
				return bedBlockPos;
			}
			Welremex.Vector3Int offset = GetRotationOffset(rotation);
			if (!this.FootersAndHeaders.TryGetValue(blockType, out otherBlock))
			{
				this.HeadersAndFooters.TryGetValue(blockType, out otherBlock);
			}
			return bedBlockPos + offset;
		}

		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			// Reverts a failed placement by turning the placed head back into air. Only if that
			// succeeds does it refund one base item, to the player's inventory or to the colony's
			// stockpile.
			void UndoBedPlacement(ItemTypes.ItemType baseType)
			{
				if (ServerManager.TryChangeBlock(blockPosition, typeNew, BlockTypes.BuiltinBlocks.Types.air, origin, ESetBlockFlags.Default) != EServerChangeBlockResult.Success)
				{
					return;
				}
				if (origin.Type == BlockChangeRequestOrigin.EType.Player)
				{
					origin.AsPlayer.Inventory.TryAdd(baseType.ItemIndex, 1, -1, true);
					Chatting.Chat.Send(origin.AsPlayer, "Can only place beds while a colony is active", Chatting.EChatSendOptions.Default);
				}
				else if (origin.Type == BlockChangeRequestOrigin.EType.Colony)
				{
					origin.AsColony.ColonyGroup.Stockpile.Add(baseType.ItemIndex, 1);
				}
			}

			// Removing either half clears the partner block and the entity at blockPosition, then
			// resends bed data to the origin's colony.
			if (Welremex.Extensions.ContainsByReference<ItemTypes.ItemType>(this.Types, typeOld))
			{
				ItemTypes.ItemType otherOldType;
				Welremex.Vector3Int otherOldPosition = this.GetPositionOfOtherBedBlock(blockPosition, typeOld, out otherOldType);
				if (otherOldType != null)
				{
					ServerManager.TryChangeBlock(otherOldPosition, otherOldType, BlockTypes.BuiltinBlocks.Types.air, origin, ESetBlockFlags.Default);
					this.Internal_Remove(chunk, blockPosition, origin);
				}
			}
			// Placement is driven from the head only; a foot appearing on its own returns here
			// without starting a placement.
			if (Welremex.Extensions.ContainsByReference<ItemTypes.ItemType>(this.Types, typeNew))
			{
				if (this.FootersAndHeaders.ContainsKey(typeNew))
				{
					return;
				}
				ItemTypes.ItemType otherNewType;
				Welremex.Vector3Int otherNewPosition = this.GetPositionOfOtherBedBlock(blockPosition, typeNew, out otherNewType);
				if (otherNewType == null)
				{
					return;
				}
				// A bed needs a colony, either the player's active colony or the colony making the
				// change. Any other origin leaves it null, and the placement is undone.
				Colony colony = null;
				if (origin.Type == BlockChangeRequestOrigin.EType.Player)
				{
					colony = origin.AsPlayer.ActiveColony;
				}
				else if (origin.Type == BlockChangeRequestOrigin.EType.Colony)
				{
					colony = origin.AsColony;
				}
				// The refund item is the grandparent type if present, else the parent, matching
				// the base used for pairing.
				ItemTypes.ItemType bedBaseType = typeNew.ParentItemType?.ParentItemType;
				if (bedBaseType == null)
				{
					bedBaseType = typeNew.ParentItemType;
				}
				if (colony == null || !ServerManager.HasNeededAttachmentsWhenPlaced(otherNewPosition, otherNewType))
				{
					UndoBedPlacement(bedBaseType);
					return;
				}
				// The foot is set only where the target is still air. On success, the Bed entity
				// is added at the head position with an immediate bed-data update; otherwise the
				// head is reverted.
				if (ServerManager.TryChangeBlock(otherNewPosition, BlockTypes.BuiltinBlocks.Types.air, otherNewType, origin, ESetBlockFlags.Default) == EServerChangeBlockResult.Success)
				{
					this.Internal_Add(colony, typeNew.ItemIndex, GetRotation(typeNew.Name), chunk, blockPosition, true);
					return;
				}
				UndoBedPlacement(bedBaseType);
			}
		}

		/// <summary>
		/// Rebuilds a Bed only for head types; foot positions match no HeaderTypes entry and are
		/// skipped.
		/// </summary>
		public void OnLoadedWithDataPosition(Chunk chunk, Welremex.Vector3Int blockPosition, ushort type, ByteReader reader)
		{
			for (int i = 0; i < this.HeaderTypes.Length; i++)
			{
				if (this.HeaderTypes[i].Item1 != type)
				{
					continue;
				}
				// With no saved data, the bed is adopted by a colony that recovery finds near the
				// position, using a range argument of 200. If none is found, no entity is created.
				if (reader == null)
				{
					Colony recoveredColony;
					int distance;
					if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out recoveredColony, out distance))
					{
						Welremex.Log.WriteWarning(string.Format("Loading bed with no colony attached at {0}, recovering colony {1}", blockPosition, recoveredColony.Name));
						this.Internal_Add(recoveredColony, type, this.HeaderTypes[i].Item2, chunk, blockPosition, false);
					}
				}
				else
				{
					// Reads the colony id in the variable-length form written by
					// Bed.SerializeToBytes. sendUpdate is false because this is a load, not a
					// change.
					Colony colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
					this.Internal_Add(colony, type, this.HeaderTypes[i].Item2, chunk, blockPosition, false);
				}
				return;
			}
		}

		private void Internal_Remove(Chunk chunk, Welremex.Vector3Int blockPosition, BlockChangeRequestOrigin origin)
		{
			// The null-conditional skips removal when the chunk has no entity storage.
			chunk.GetEntities()?.Remove(blockPosition);
			if (origin.Type == BlockChangeRequestOrigin.EType.Player)
			{
				origin.AsPlayer.ActiveColony?.SendBedData();
				return;
			}
			if (origin.Type == BlockChangeRequestOrigin.EType.Colony)
			{
				origin.AsColony.SendBedData();
			}
		}

		/// <summary>
		/// The colony's tracker records the position only when the chunk's entity store accepts the
		/// new Bed, keeping both registries in step.
		/// </summary>
		private void Internal_Add(Colony colony, ushort bedType, EBedRotation bedRotation, Chunk chunk, Welremex.Vector3Int blockPosition, bool sendUpdate)
		{
			Bed bed = new Bed(colony, bedType, bedRotation);
			if (chunk.GetOrAllocateEntities().Add(blockPosition, bed))
			{
				colony.BedTracker.Add(blockPosition);
				if (sendUpdate)
				{
					colony.SendBedData();
				}
			}
		}

		/// <summary>
		/// Reads the last two characters of the name as axis and sign, so a name ending in z-
		/// yields ZMinus. Shorter names or any other suffix yield Unknown.
		/// </summary>
		public static EBedRotation GetRotation(string typeName)
		{
			if (typeName == null || typeName.Length < 2)
			{
				return EBedRotation.Unknown;
			}
			char axis = typeName[typeName.Length - 2];
			char sign = typeName[typeName.Length - 1];
			if (axis == 'x')
			{
				if (sign == '+')
				{
					return EBedRotation.XPlus;
				}
				if (sign == '-')
				{
					return EBedRotation.XMinus;
				}
			}
			else if (axis == 'z')
			{
				if (sign == '+')
				{
					return EBedRotation.ZPlus;
				}
				if (sign == '-')
				{
					return EBedRotation.ZMinus;
				}
			}
			return EBedRotation.Unknown;
		}

		/// <summary>
		/// Unit step toward the partner block in the horizontal plane. Unknown gives zero, so the
		/// position is unchanged.
		/// </summary>
		public static Welremex.Vector3Int GetRotationOffset(EBedRotation rotation)
		{
			switch (rotation)
			{
			case EBedRotation.XPlus:
				return new Welremex.Vector3Int(1, 0, 0);
			case EBedRotation.XMinus:
				return new Welremex.Vector3Int(-1, 0, 0);
			case EBedRotation.ZPlus:
				return new Welremex.Vector3Int(0, 0, 1);
			case EBedRotation.ZMinus:
				return new Welremex.Vector3Int(0, 0, -1);
			default:
				return Welremex.Vector3Int.zero;
			}
		}

		/// <summary>
		/// Maps each direction to its reverse on the same axis; this is used to find the foot that
		/// faces back toward a head.
		/// </summary>
		public static EBedRotation GetOppositeRotation(EBedRotation rotation)
		{
			switch (rotation)
			{
			case EBedRotation.XPlus:
				return EBedRotation.XMinus;
			case EBedRotation.XMinus:
				return EBedRotation.XPlus;
			case EBedRotation.ZPlus:
				return EBedRotation.ZMinus;
			case EBedRotation.ZMinus:
				return EBedRotation.ZPlus;
			default:
				return EBedRotation.Unknown;
			}
		}

		public class Bed : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntitySerializable, IBlockEntityOnRemove
		{
			/// <summary>
			/// Default equals IsValid alone.
			/// </summary>
			[Flags]
			public enum EFlags : byte
			{
				None = 0x0,
				IsUsed = 0x1,
				IsValid = 0x2,
				Default = 0x2
			}

			public Colony Colony { get; }

			public ushort BedType { get; }

			public BedTracker.EBedRotation BedRotation { get; }

			/// <summary>
			/// Set true on creation and cleared by OnRemove, so holders of a Bed reference can tell
			/// it was removed.
			/// </summary>
			public bool IsValid { get; set; }

			public Bed(Colony colony, ushort type, EBedRotation rotation)
			{
				this.BedType = type;
				this.Colony = colony;
				this.BedRotation = rotation;
				this.IsValid = true;
			}

			/// <summary>
			/// Forwards to the colony tracker, which keeps use state per position rather than on
			/// this object.
			/// </summary>
			public void SetUseState(Welremex.Vector3Int position, bool used)
			{
				this.Colony.BedTracker.SetUseState(position, used);
			}

			/// <summary>
			/// Places a sleeper 0.4 below the block and 0.55 toward the foot. For example, a head
			/// at (10,5,3) with XPlus gives (10.55, 4.6, 3) with RotLeft. An unknown rotation keeps
			/// the block centre and uses RotUp.
			/// </summary>
			public virtual void GetSleepData(ref Welremex.Vector3Int position, ref Vector3? positionFull, ref Quaternion? rotationFull)
			{
				Vector3 value = new Vector3((float)position.x, (float)position.y - 0.4f, (float)position.z);
				switch (this.BedRotation)
				{
				case BedTracker.EBedRotation.XPlus:
					rotationFull = new Quaternion?(Bed.RotLeft);
					value.x += 0.55f;
					break;
				case BedTracker.EBedRotation.XMinus:
					rotationFull = new Quaternion?(Bed.RotRight);
					value.x -= 0.55f;
					break;
				case BedTracker.EBedRotation.ZPlus:
					rotationFull = new Quaternion?(Bed.RotBack);
					value.z += 0.55f;
					break;
				case BedTracker.EBedRotation.ZMinus:
					rotationFull = new Quaternion?(Bed.RotForward);
					value.z -= 0.55f;
					break;
				default:
					rotationFull = new Quaternion?(Bed.RotUp);
					break;
				}
				positionFull = new Vector3?(value);
			}

			/// <summary>
			/// Requests that the chunk stay loaded long-term while the bed exists.
			/// </summary>
			public EKeepChunkLoadedResult OnKeepChunkLoaded(Welremex.Vector3Int blockPosition)
			{
				return EKeepChunkLoadedResult.YesLong;
			}

			/// <summary>
			/// Only the colony id is stored, since type and rotation come back from the block type
			/// on load. LoadChunkOnStartup asks for the chunk to be loaded when the server starts.
			/// </summary>
			public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
			{
				builder.WriteVariable(this.Colony.ColonyID.Value);
				return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
			}

			/// <summary>
			/// Marks the bed invalid first and drops it from the colony tracker. It then visits
			/// NPCs in the single-block box at this position, resetting the cooldown of any whose
			/// active goal targets this bed.
			/// </summary>
			public void OnRemove(Welremex.Vector3Int blockPosition)
			{
				this.IsValid = false;
				this.Colony.BedTracker.Remove(blockPosition);
				Bed.SleepingNPCIterator iter = new Bed.SleepingNPCIterator
				{
					Bed = this
				};
				NPCTracker.IterateNPCs(blockPosition, blockPosition, ref iter);
			}

			/// <summary>
			/// Each direction's rotation points the forward axis up and the up axis along the given
			/// direction.
			/// </summary>
			private static readonly Quaternion RotLeft = Quaternion.LookRotation(Vector3.up, Vector3.left);

			private static readonly Quaternion RotRight = Quaternion.LookRotation(Vector3.up, Vector3.right);

			private static readonly Quaternion RotBack = Quaternion.LookRotation(Vector3.up, Vector3.back);

			private static readonly Quaternion RotForward = Quaternion.LookRotation(Vector3.up, Vector3.forward);

			private static readonly Quaternion RotUp = Quaternion.LookRotation(Vector3.forward, Vector3.up);

			/// <summary>
			/// Value-type visitor passed by ref to NPCTracker.IterateNPCs; it compares the goal's
			/// bed by reference.
			/// </summary>
			private struct SleepingNPCIterator : NPCTracker.INPCIterator
			{
				public Bed Bed;

				public void IterateNPC(NPCBase npc)
				{
					GoalBed goalBed = (npc != null) ? (npc.ActiveGoal as GoalBed) : null;
					if (goalBed != null && goalBed.Bed == this.Bed)
					{
						npc.ResetCooldown();
					}
				}
			}
		}

		/// <summary>
		/// Direction a bed part points, taken from its type-name suffix; Unknown marks names
		/// without one.
		/// </summary>
		public enum EBedRotation : byte
		{
			Unknown,
			XPlus,
			XMinus,
			ZPlus,
			ZMinus
		}
	}
}
