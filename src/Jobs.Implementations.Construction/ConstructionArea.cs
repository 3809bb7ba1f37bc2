/*
 * A box marked by the player that NPCs work through cell by cell: placing a chosen type, replacing
 * one type with another, or digging blocks out. Shape, type and replace type come from JSON and
 * are saved back by name. A missing required type refuses the area and tells the colony owners.
 * PositionAt orders cells layer by layer, bottom up for builders and top down for diggers;
 * IsCandidatePosition and CanWorkAt filter them. The work is done either by the area's own NPC
 * through WorkAt, or by a nearby ConstructionJob calling TryGetWorkPosition and Work.
 */
using Jobs.Implementations.Construction.Iterators;
using NetworkUI.AreaJobs;
using Newtonsoft.Json.Linq;
using NPC;
using Shared;
using Welremex;
using static BlockTypes.BuiltinBlocks.Indices;

namespace Jobs.Implementations.Construction
{
	public class ConstructionArea : FarmAreaJob, IAreaJobSubArguments
	{
		public ConstructionArea(ConstructionAreaDefinition definition, Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID = null) : base(definition, owner, min, max, npcID)
		{
			ConstructionDefinition = definition;
		}

		public ConstructionAreaDefinition ConstructionDefinition { get; }

		public EShape Shape { get; protected set; }

		public ushort Type { get; protected set; }

		public ushort ReplaceType { get; protected set; }

		public override EAreaOverlapType OverlapTypeSource => EAreaOverlapType.Construction;

		public override EAreaOverlapType OverlapTypeAllowed => EAreaOverlapType.Any;

		protected override bool AllowGoalOffset => true;

		public void SetArgument(JObject args)
		{
			// Missing args or a missing shape give 0, which is FullBox.
			Shape = (EShape)(args?.Value<int?>("shape") ?? 0);
			Type = GetTypeArgument(args, "type");
			ReplaceType = GetTypeArgument(args, "replacetype");
			EConstructionKind kind = ConstructionDefinition.Kind;
			// Checked only while still valid, so a refusal already made in CreateAreaJob is not
			// sent twice. Diggers need no type, every other kind needs Type, and BuilderReplace
			// also needs ReplaceType; 0 means unset, which GetTypeArgument returns for missing or
			// unknown names.
			if (IsValid && ((kind != EConstructionKind.Digger && Type == 0) || (kind == EConstructionKind.BuilderReplace && ReplaceType == 0)))
			{
				Refuse("Area not made; choose its type first");
			}
		}

		/// <summary>
		/// Types are saved by name and only when set, under the same keys SetArgument reads.
		/// </summary>
		public override JToken GetMiscSaveData()
		{
			JObject data = new JObject { { "shape", (int)Shape } };
			if (Type != 0)
			{
				data["type"] = ItemTypes.GetType(Type).Name;
			}
			if (ReplaceType != 0)
			{
				data["replacetype"] = ItemTypes.GetType(ReplaceType).Name;
			}
			return data;
		}

		public void Refuse(string message)
		{
			IsValid = false;
			Chatting.Chat.Send(Owner.ColonyGroup.Owners, message);
		}

		/// <summary>
		/// positionSub holds the next work position, with invalidPos meaning none found yet. With
		/// work left, the NPC stands at (Minimum.x - 1, Maximum.y + 1, Minimum.z - 1). With none,
		/// an NPC carrying items is sent to drop them off; otherwise the area is removed, but only
		/// while both corners are loaded.
		/// </summary>
		public override JobLocation GetJobLocation()
		{
			if (positionSub == Vector3Int.invalidPos)
			{
				CalculateSubPosition();
			}
			if (positionSub != Vector3Int.invalidPos)
			{
				return new JobLocation(new Vector3Int(Minimum.x - 1, Maximum.y + 1, Minimum.z - 1), true);
			}
			if (NPC == null || NPC.Inventory.IsEmpty)
			{
				if (IsLoaded)
				{
					AreaJobTracker.RemoveJob(this);
				}
			}
			else
			{
				ShouldTakeItems = true;
			}
			return new JobLocation(Vector3Int.invalidPos, false);
		}

		/// <summary>
		/// True only when the blocks at both corners can be read.
		/// </summary>
		public bool IsLoaded => World.TryGetTypeAt(Minimum, out ushort _) && World.TryGetTypeAt(Maximum, out ushort _);

		/// <summary>
		/// Runs the position search but restores the previous positionSub afterwards, leaving
		/// GetJobLocation's value untouched; returns the found position and its current block type.
		/// </summary>
		public bool TryGetWorkPosition(out Vector3Int position, out ushort type)
		{
			Vector3Int own = positionSub;
			CalculateSubPosition();
			position = positionSub;
			positionSub = own;
			type = 0;
			return position != Vector3Int.invalidPos && World.TryGetTypeAt(position, out type);
		}

		public ItemTypes.ItemType Work(ref NPCBase.NPCState state, Vector3Int position, ushort type)
		{
			// Diggers turn the block to air and return the removed type for gathering; a failed
			// change gives a short cooldown and null.
			if (ConstructionDefinition.Digs)
			{
				if (ServerManager.TryChangeBlock(position, type, air, Owner, ESetBlockFlags.DefaultAudio) != EServerChangeBlockResult.Success)
				{
					state.SetCooldown(1.0, 2.0);
					return null;
				}
				return ItemTypes.GetType(type);
			}
			Stockpile stockpile = Owner.ColonyGroup.Stockpile;
			// Builders take one item of Type first; if there is none, the NPC idles 8 to 16 with a
			// missing-item indicator and the idle time is recorded.
			if (!stockpile.TryRemove(Type))
			{
				float idle = Random.NextFloat(8f, 16f);
				state.SetIndicator(IndicatorState.NewMissingItemIndicator(idle, Type));
				Owner.Statistics.RecordNPCIdleTime(NPCType, idle);
				return null;
			}
			// A failed placement puts the item back in the stockpile, so nothing is used up.
			if (ServerManager.TryChangeBlock(position, type, Type, Owner, ESetBlockFlags.DefaultAudio) != EServerChangeBlockResult.Success)
			{
				stockpile.Add(Type);
				state.SetCooldown(1.0, 2.0);
				return null;
			}
			Owner.Statistics.RecordConsumed(Type);
			state.SetIndicator(IndicatorState.NewItemIndicator((float)GetSeconds(ItemTypes.GetType(Type)), Type));
			// The replaced block's type is returned for gathering; filling air yields nothing.
			return type == air ? null : ItemTypes.GetType(type);
		}

		/// <summary>
		/// Example: multiplier 2 and DestructionTime 500 give 2 * 500 / 1000 = 1.0.
		/// </summary>
		public double GetSeconds(ItemTypes.ItemType type)
		{
			float multiplier = ConstructionDefinition.Digs ? ServerManager.ServerSettings.NPCs.DiggerCooldownMultiplierSeconds : ServerManager.ServerSettings.NPCs.BuilderCooldownMultiplierSeconds;
			return multiplier * type.DestructionTime / 1000.0;
		}

		protected override void WorkAt(ref NPCBase.NPCState state, Vector3Int position, ushort type)
		{
			ItemTypes.ItemType removed = Work(ref state, position, type);
			if (removed != null)
			{
				Gather(ref state, position, removed);
				state.SetCooldown(GetSeconds(removed));
			}
		}

		/// <summary>
		/// Digger takes any destructible non-air block, DiggerSpecial only blocks of Type, and
		/// Builder fills air; every other kind replaces blocks of ReplaceType.
		/// </summary>
		protected override bool CanWorkAt(Vector3Int position, ushort type)
		{
			switch (ConstructionDefinition.Kind)
			{
				case EConstructionKind.Digger:
					return type != air && ItemTypes.GetType(type).IsDestructible;
				case EConstructionKind.DiggerSpecial:
					return type == Type;
				case EConstructionKind.Builder:
					return type == air;
				default:
					return type == ReplaceType;
			}
		}

		/// <summary>
		/// The index runs x fastest, then z, then the layer. Example: sizeX 3, sizeZ 2, index 7
		/// give layer 7 / 6 = 1, x offset 7 % 3 = 1 and z offset 7 / 3 % 2 = 0; builders get
		/// Minimum.y + 1 and diggers Maximum.y - 1, so digging starts from the top.
		/// </summary>
		protected override Vector3Int PositionAt(int index, int sizeX, int sizeZ)
		{
			int layer = index / (sizeX * sizeZ);
			return new Vector3Int(Minimum.x + index % sizeX, ConstructionDefinition.Digs ? Maximum.y - layer : Minimum.y + layer, Minimum.z + index / sizeX % sizeZ);
		}

		/// <summary>
		/// FullBox and any unlisted value accept every cell. HollowBox keeps the six faces and
		/// Walls the four sides at every height. Cylinders test each column with InCircle, and
		/// WallsCylinder keeps only cells with at least one of the four x/z neighbours outside,
		/// which gives a one-block rim.
		/// </summary>
		protected override bool IsCandidatePosition(Vector3Int position)
		{
			int x = position.x;
			int z = position.z;
			switch (Shape)
			{
				case EShape.HollowBox:
					return x == Minimum.x || x == Maximum.x || position.y == Minimum.y || position.y == Maximum.y || z == Minimum.z || z == Maximum.z;
				case EShape.Walls:
					return x == Minimum.x || x == Maximum.x || z == Minimum.z || z == Maximum.z;
				case EShape.WallsCylinder:
					return InCircle(x, z) && !(InCircle(x - 1, z) && InCircle(x + 1, z) && InCircle(x, z - 1) && InCircle(x, z + 1));
				case EShape.SolidCylinder:
					return InCircle(x, z);
				default:
					return true;
			}
		}

		/// <summary>
		/// Tests the cell centre against the ellipse inscribed in the area's x/z footprint.
		/// Example: width 5 from Minimum.x 0 gives radius 2.5; x = 0 gives dx = (0.5 - 2.5) / 2.5 =
		/// -0.8, inside when dz is 0, while x = -1 gives -1.2, outside.
		/// </summary>
		protected bool InCircle(int x, int z)
		{
			float radiusX = (Maximum.x - Minimum.x + 1) / 2f;
			float radiusZ = (Maximum.z - Minimum.z + 1) / 2f;
			float dx = (x + 0.5f - Minimum.x - radiusX) / radiusX;
			float dz = (z + 0.5f - Minimum.z - radiusZ) / radiusZ;
			return dx * dx + dz * dz <= 1f;
		}

		/// <summary>
		/// Null args, a missing key and an unknown name all give 0.
		/// </summary>
		private static ushort GetTypeArgument(JObject args, string key)
		{
			string name = args?.Value<string>(key);
			return name != null && ItemTypes.IndexLookup.TryGetIndex(name, out ushort index) ? index : (ushort)0;
		}
	}
}
