/*
 * Describes an area job: a colony-owned box between Minimum and Maximum, plus its definition, NPC,
 * validity and save hooks.
 */
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;

namespace Jobs
{
	public interface IAreaJob
	{
		AreaJobIndex AreaJobIndex { get; set; }

		IAreaJobDefinition Definition { get; }

		Vector3Int Minimum { get; }

		Vector3Int Maximum { get; }

		Colony Owner { get; }

		NPCBase NPC { get; }

		bool IsValid { get; }

		bool IsDirty { get; set; }

		JToken GetMiscSaveData();

		void OnRemove();
	}
}
