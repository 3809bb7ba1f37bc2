/*
 * Lets mods add parsers, keyed by NPC type, that build a monster from saved monster data.
 */
using System;
using System.Collections.Generic;
using Monsters;
using NPC;
using static Saving.WorldDB;
namespace ModLoaderInterfaces;

public interface IOnGatherMonsterParsers : IModCallbackConsumer
{
	void OnGatherMonsterParsers(Dictionary<NPCType, Func<MonsterData, IMonster>> parsers);
}
