/*
 * Runs once item types are defined. It builds one job manager for each block type that declares a
 * water-crafting, crafting or guard behaviour, adds fixed managers for the researcher, wisteria
 * and trap fixer jobs, and registers them all with the block entity callbacks. Crafting settings
 * are chosen by whether the type is rotatable and whether a lit variant exists. A type whose
 * config fails to parse is logged and skipped without stopping the rest.
 */
using System;
using System.Collections.Generic;
using BlockEntities;
using Jobs.Implementations;
using Jobs.Implementations.Researcher;
using Jobs.Implementations.Wisteria;
using Newtonsoft.Json.Linq;
using ScriptAssembly;
using Welremex;

namespace Jobs
{
	public class BlockJobRegistration : ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IModCallbackConsumer
	{
		public const string CRAFTING = "craftingjob";
		public const string CRAFTING_WATER = "craftingjobwater";
		public const string GUARD = "guard";

		[ModLoader.ModCallback("welremex.blocknpcs.registerjobs")]
		[ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
		[ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
		public void AfterItemTypesDefined()
		{
			List<IEntityManager> managers = new List<IEntityManager>();
			foreach (ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values)
			{
				try
				{
					// Water crafting is checked first, so a type that declares both behaviours
					// gets only the water manager.
					if (IsDeclaredOn(type, CRAFTING_WATER, out JObject node))
					{
						managers.Add(new BlockJobManager<CraftingJobWaterInstance>(new CraftingJobWaterSettings(type, node.Value<string>("npcType"), node.GetAsOrDefault("timeBetweenHauls", 30f), GetTools(node), node.GetAsOrDefault<string>("onCraftedAudio", null), node.GetAsOrDefault("waterDistanceBelow", 1))));
					}
					else if (IsDeclaredOn(type, CRAFTING, out node))
					{
						string npcType = node.Value<string>("npcType");
						float timeBetweenHauls = node.GetAsOrDefault("timeBetweenHauls", 30f);
						string onCraftedAudio = node.GetAsOrDefault<string>("onCraftedAudio", null);
						CraftingJobSettings settings;
						// A type that is not rotatable uses plain crafting settings.
						if (!type.IsRotatable)
						{
							settings = new CraftingJobSettings(type, npcType, timeBetweenHauls, GetTools(node), onCraftedAudio);
						}
						else if (ItemTypes.TryGetType(type.Name + "lit", out ItemTypes.ItemType _))
						{
							settings = new CraftingJobRotatedLitSettings(type, npcType, timeBetweenHauls, GetTools(node), onCraftedAudio);
						}
						else
						{
							settings = new CraftingJobRotatedSettings(type, npcType, timeBetweenHauls, GetTools(node), onCraftedAudio);
						}
						managers.Add(new BlockJobManager<CraftingJobInstance>(settings));
					}
					else if (IsDeclaredOn(type, GUARD, out node))
					{
						managers.Add(new BlockJobManager<GuardJobInstance>(new GuardJobSettings(type, node)));
					}
				}
				catch (Exception e)
				{
					Log.WriteException("Error parsing crafting job config for type " + type.Name, e);
				}
			}
			managers.Add(new BlockJobManager<ResearcherInstance>(new ResearcherSettings()));
			managers.Add(new BlockJobManager<WisteriaFarmerInstance>(new WisteriaSettings()));
			managers.Add(new BlockJobManager<TrapFixerInstance>(new TrapFixerJobSettings()));
			ServerManager.BlockEntityCallbacks.RegisterEntityManager(managers.ToArray());
		}

		private static bool IsDeclaredOn(ItemTypes.ItemType type, string behaviour, out JObject node)
		{
			// True only when this type has the behaviour and its parent does not, so a derived
			// type gets no second manager for an inherited behaviour.
			return type.HasBehaviour(behaviour, out node) && !(type.ParentItemType?.HasBehaviour(behaviour) ?? false);
		}

		private static ToolSet GetTools(JObject node)
		{
			// Falls back to ToolSetManager.Default when the node has no toolset entry.
			return ServerManager.ToolSetManager.Get(node.GetAsOrDefault("toolset", ToolSetManager.Default));
		}
	}
}
