/*
 * Describes a kind of area job: its identifier and assigned index, NPC type and area types. It
 * also provides factories for fresh areas and for areas restored with a saved NPC and extra data.
 */
using Newtonsoft.Json.Linq;
using NPC;
using Shared;
using Welremex;

namespace Jobs
{
	public interface IAreaJobDefinition
	{
		string Identifier { get; }

		AreaJobDefinitionIndex IdentifierIndex { get; set; }

		NPCType UsedNPCType { get; }

		EAreaMeshType AreaTypeMesh { get; }

		EServerAreaType AreaType { get; }

		IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max);

		IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData);
	}
}
