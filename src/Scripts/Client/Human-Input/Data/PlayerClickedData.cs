/*
 * Describes one player click: eye position and aim, the selected and build types, click and
 * consumption state, and optional hit details for a block, an NPC or a controlled mesh. WriteTo
 * and PoolGet(ByteReader) encode and decode the same field order, with a hit payload present only
 * when HitType is not Missed. Click objects and each hit subclass come from static object pools.
 * SetHit and the reading PoolGet keep hitData and HitType consistent, and PoolReturn relies on
 * HitType to send the hit object back to the right pool.
 */
using Welremex;
using System;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace Shared
{
	public class PlayerClickedData
	{
		public enum EHitType : byte
		{
			Missed,
			Block,
			NPC,
			ControlledMesh
		}

		public enum EClickType : byte
		{
			Left,
			Right
		}

		/// <summary>
		/// How the click was handled; any value other than Not makes IsConsumed true.
		/// </summary>
		public enum EConsumedType : byte
		{
			Not,
			TriggeredUI,
			UsedAsTool,
			ChangedBlock,
			InvalidBuild,
			UsedByMod,

			Reserved
		}

		public bool IsConsumed
		{
			get
			{
				return ConsumedType != EConsumedType.Not;
			}
		}

		/// <summary>
		/// Static pools shared by all instances; objects taken with PoolGet go back through
		/// PoolReturn.
		/// </summary>
		static ObjectPool<PlayerClickedData> PoolClick = new ObjectPool<PlayerClickedData>();
		static ObjectPool<VoxelHit> PoolBlockHit = new ObjectPool<VoxelHit>();
		static ObjectPool<ControlledMeshHit> PoolControlledMeshHit = new ObjectPool<ControlledMeshHit>();
		static ObjectPool<NPCHit> PoolNPCHit = new ObjectPool<NPCHit>();

		/// <summary>
		/// Null for a miss; otherwise an instance whose exact type matches HitType.
		/// </summary>
		BaseHitData hitData;

		public abstract class BaseHitData
		{
			public float DistanceToHit;
			public abstract void Write(ByteBuilder builder);
			public abstract void Read(ByteReader reader);
		}

		public Vector3 PlayerEyePosition;
		public Vector3 PlayerAimDirection;

		public UInt16 TypeSelected;
		public UInt16 TypeToBuild;
		public EHitType HitType;
		public EClickType ClickType;
		public EConsumedType ConsumedType;

		public bool OnBuildCooldown;
		public bool IsHoldingButton;

		public VoxelSide RotationTool;

		public PlayerClickedData()
		{
		}

		/// <summary>
		/// Each typed getter throws InvalidOperationException if the stored hit is null or of
		/// another type, so check HitType first.
		/// </summary>
		public VoxelHit GetVoxelHit()
		{
			VoxelHit data = hitData as VoxelHit;
			if (data == null)
				throw new InvalidOperationException("wasn't a voxel hit");
			return data;
		}

		public ControlledMeshHit GetControlledMeshHit()
		{
			ControlledMeshHit data = hitData as ControlledMeshHit;
			if (data == null)
				throw new InvalidOperationException("wasn't a controlled mesh hit");
			return data;
		}

		public NPCHit GetNPCHit()
		{
			NPCHit data = hitData as NPCHit;
			if (data == null)
				throw new InvalidOperationException("wasn't a npc hit");
			return data;
		}

		public float GetDistanceToHit()
		{
			if (hitData == null)
				throw new InvalidOperationException("wasn't a hit at all");

			return hitData.DistanceToHit;
		}

		/// <summary>
		/// Projects along the aim vector by the hit distance. For example, eye (0,2,0), aim (1,0,0)
		/// and distance 5 give (5,2,0). Throws when there was no hit.
		/// </summary>
		public Vector3 GetExactHitPositionWorld()
		{
			return PlayerEyePosition + (PlayerAimDirection * this.GetDistanceToHit());
		}

		/// <summary>
		/// Type tests use exact GetType equality, so a subclass of a hit type is rejected with
		/// ArgumentException; passing null marks the click as a miss.
		/// </summary>
		public void SetHit(BaseHitData data)
		{
			this.hitData = data;

			if (data == null)
			{
				this.HitType = EHitType.Missed;
			}
			else if (data.GetType() == typeof(VoxelHit))
			{
				this.HitType = EHitType.Block;
			}
			else if (data.GetType() == typeof(ControlledMeshHit))
			{
				this.HitType = EHitType.ControlledMesh;
			}
			else if (data.GetType() == typeof(NPCHit))
			{
				this.HitType = EHitType.NPC;
			}
			else
			{
				throw new ArgumentException(string.Format("Unexpected arg type {0}", data.GetType()));
			}
		}

		/// <summary>
		/// The order here must mirror PoolGet(ByteReader). The hit payload sits between the flags
		/// and RotationTool and is written only when hitData is set.
		/// </summary>
		public void WriteTo(ByteBuilder data)
		{
			data.Write(this.PlayerEyePosition);
			data.Write(this.PlayerAimDirection);
			data.WriteVariable(this.TypeSelected);
			data.WriteVariable(this.TypeToBuild);
			data.Write((byte)this.HitType);
			data.Write((byte)this.ClickType);
			data.Write((byte)this.ConsumedType);
			data.Write(this.OnBuildCooldown);
			data.Write(this.IsHoldingButton);
			this.hitData?.Write(data);
			data.Write((byte)this.RotationTool);
		}

		/// <summary>
		/// Only HitType is reset; other fields may still hold values from the instance's previous
		/// use, so callers must set what they need.
		/// </summary>
		public static PlayerClickedData PoolGet()
		{
			var inst = PoolClick.Get();
			inst.HitType = EHitType.Missed;
			return inst;
		}

		/// <summary>
		/// Dispatches on the exact requested type; any other BaseHitData subclass throws
		/// ArgumentException. The returned object's fields are not cleared.
		/// </summary>
		public static T PoolGet<T>() where T : BaseHitData
		{
			Type toCheck = typeof(T);

			if (toCheck == typeof(VoxelHit))
			{
				return PoolBlockHit.Get() as T;
			}
			if (toCheck == typeof(NPCHit))
			{
				return PoolNPCHit.Get() as T;
			}
			if (toCheck == typeof(ControlledMeshHit))
			{
				return PoolControlledMeshHit.Get() as T;
			}

			throw new ArgumentException(string.Format("Unexpected basehitdata generic type {0}", typeof(T)));
		}

		public static PlayerClickedData PoolGet(ByteReader data)
		{
			PlayerClickedData playerData = PoolClick.Get();

			playerData.PlayerEyePosition = data.ReadVector3Single();
			playerData.PlayerAimDirection = data.ReadVector3Single();
			playerData.TypeSelected = data.ReadVariableUShort();
			playerData.TypeToBuild = data.ReadVariableUShort();
			playerData.HitType = (EHitType)data.ReadU8();
			playerData.ClickType = (EClickType)data.ReadU8();
			playerData.ConsumedType = (EConsumedType)data.ReadU8();
			playerData.OnBuildCooldown = data.ReadBool();
			playerData.IsHoldingButton = data.ReadBool();

			// The HitType read above decides which pooled hit object, if any, reads the following
			// bytes. For Missed, hitData stays as it was, which is null for objects returned
			// through PoolReturn.
			switch (playerData.HitType)
			{
				case EHitType.Block:
					playerData.hitData = PoolBlockHit.Get();
					break;
				case EHitType.ControlledMesh:
					playerData.hitData = PoolControlledMeshHit.Get();
					break;
				case EHitType.NPC:
					playerData.hitData = PoolNPCHit.Get();
					break;
			}

			playerData.hitData?.Read(data);

			playerData.RotationTool = (VoxelSide)data.ReadU8();

			return playerData;
		}

		public static void PoolReturn(PlayerClickedData data)
		{
			// HitType picks the pool, so it must still match hitData when this is called; hitData
			// is cleared before the click object is pooled.
			switch (data.HitType)
			{
				case EHitType.Block:
					PoolBlockHit.Return(data.hitData as VoxelHit);
					break;
				case EHitType.ControlledMesh:
					PoolControlledMeshHit.Return(data.hitData as ControlledMeshHit);
					break;
				case EHitType.NPC:
					PoolNPCHit.Return(data.hitData as NPCHit);
					break;
			}

			data.hitData = null;

			PoolClick.Return(data);
		}

		public class VoxelHit : BaseHitData
		{
			public Vector3Int BlockHit;
			public VoxelSide SideHit;
			public UInt16 TypeHit;
			public int TypeColliderIndexHit;

			public void SetData(float distance, Vector3Int blockHit, VoxelSide sideHit, UInt16 typeHit, int colliderIndexHit)
			{
				this.DistanceToHit = distance;
				this.BlockHit = blockHit;
				this.SideHit = sideHit;
				this.TypeHit = typeHit;
				this.TypeColliderIndexHit = colliderIndexHit;
			}

			/// <summary>
			/// Cell next to the hit block on the hit face, where a new block would go. For example,
			/// BlockHit (3,4,5) hit on yPlus gives (3,5,5). Any other side value returns BlockHit
			/// itself.
			/// </summary>
			public Vector3Int PositionBuild
			{
				get
				{
					switch (this.SideHit)
					{
						case VoxelSide.xMin:
							return BlockHit.Add(-1, 0, 0);
						case VoxelSide.xPlus:
							return BlockHit.Add(1, 0, 0);
						case VoxelSide.yPlus:
							return BlockHit.Add(0, 1, 0);
						case VoxelSide.yMin:
							return BlockHit.Add(0, -1, 0);
						case VoxelSide.zPlus:
							return BlockHit.Add(0, 0, 1);
						case VoxelSide.zMin:
							return BlockHit.Add(0, 0, -1);
					}
					return BlockHit;
				}
			}

			/// <summary>
			/// The same offset PositionBuild applies, returned as a vector; zero for any other
			/// side.
			/// </summary>
			public Vector3Byte BuildOffset
			{
				get
				{
					switch (this.SideHit)
					{
						case VoxelSide.xMin:
							return new Vector3Byte(-1, 0, 0);
						case VoxelSide.xPlus:
							return new Vector3Byte(1, 0, 0);
						case VoxelSide.yPlus:
							return new Vector3Byte(0, 1, 0);
						case VoxelSide.yMin:
							return new Vector3Byte(0, -1, 0);
						case VoxelSide.zPlus:
							return new Vector3Byte(0, 0, 1);
						case VoxelSide.zMin:
							return new Vector3Byte(0, 0, -1);
					}
					return Vector3Byte.zero;
				}
			}

			/// <summary>
			/// Read and Write of each hit type use the same field order, starting with
			/// DistanceToHit.
			/// </summary>
			public override void Read(ByteReader reader)
			{
				DistanceToHit = reader.ReadF32();
				BlockHit = reader.ReadVector3Int();
				SideHit = (VoxelSide)reader.ReadU8();
				TypeHit = reader.ReadVariableUShort();
				TypeColliderIndexHit = reader.ReadVariableInt();
			}

			public override void Write(ByteBuilder builder)
			{
				builder.Write(DistanceToHit);
				builder.Write(BlockHit);
				builder.Write((byte)SideHit);
				builder.WriteVariable(TypeHit);
				builder.WriteVariable(TypeColliderIndexHit);
			}
		}

		public class ControlledMeshHit : BaseHitData
		{
			public int MeshID;
			public int MeshBoxIndexHit;
			public Vector3 MeshLocalHitPosition;

			public override void Read(ByteReader reader)
			{
				DistanceToHit = reader.ReadF32();
				MeshID = reader.ReadVariableInt();
				MeshBoxIndexHit = reader.ReadVariableInt();
				MeshLocalHitPosition = reader.ReadVector3Single();
			}

			public override void Write(ByteBuilder builder)
			{
				builder.Write(DistanceToHit);
				builder.WriteVariable(MeshID);
				builder.WriteVariable(MeshBoxIndexHit);
				builder.Write(MeshLocalHitPosition);
			}
		}

		public class NPCHit : BaseHitData
		{
			public NPC.NPCID NPCID;
			public Vector3 NPCLocalHitPosition;

			public override void Read(ByteReader reader)
			{
				DistanceToHit = reader.ReadF32();
				NPCID = new NPC.NPCID(reader.ReadVariableInt());
				NPCLocalHitPosition = reader.ReadVector3Single();
			}

			public override void Write(ByteBuilder builder)
			{
				builder.Write(DistanceToHit);
				builder.WriteVariable(NPCID.id);
				builder.Write(NPCLocalHitPosition);
			}
		}
	}
}
