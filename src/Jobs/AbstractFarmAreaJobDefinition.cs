/*
 * Base class for farm area job definitions. It holds the configuration shared by every farm:
 * identifier, NPC type, growth stages, gathers per run and the fertility needed below a crop.
 * Subclasses create or load the actual area job. TurnArableIntoDirt resets the soil under an area.
 */
using Newtonsoft.Json.Linq;
using NPC;
using Shared;
using Welremex;

namespace Jobs
{
	public abstract class AbstractFarmAreaJobDefinition : IAreaJobDefinition
	{
		public string Identifier { get; set; }

		public AreaJobDefinitionIndex IdentifierIndex { get; set; }

		public NPCType UsedNPCType { get; set; }

		public virtual EAreaMeshType AreaTypeMesh => EAreaMeshType.AutoSelect;

		public virtual EServerAreaType AreaType => EServerAreaType.Default;

		public ushort[] Stages { get; set; }

		public int MaxGathersPerRun { get; set; }

		public ItemTypes.EFertileState RequiredFertility { get; set; }

		public abstract IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max);

		public abstract IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData);

		public static void TurnArableIntoDirt(Vector3Int min, Vector3Int max, BlockChangeRequestOrigin origin)
		{
			// Works only on the layer directly below the area; for example, min.y = 10 checks y =
			// 9 for every x and z in the inclusive box. Unreadable positions and existing dirt are
			// skipped, and any block whose fertility is not Not becomes dirt.
			int y = min.y - 1;
			for (int x = min.x; x <= max.x; x++)
			{
				for (int z = min.z; z <= max.z; z++)
				{
					Vector3Int position = new Vector3Int(x, y, z);
					if (!World.TryGetTypeAt(position, out ushort type) || type == global::BlockTypes.BuiltinBlocks.Indices.dirt)
					{
						continue;
					}
					if (ItemTypes.GetType(type).BlockFertility != ItemTypes.EFertileState.Not)
					{
						ServerManager.TryChangeBlock(position, type, global::BlockTypes.BuiltinBlocks.Indices.dirt, origin, ESetBlockFlags.DefaultAudio);
					}
				}
			}
		}
	}
}
