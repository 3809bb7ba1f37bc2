/*
 * Runs researcher block jobs. The NPC crafts research recipes at its block, and each finished
 * recipe spends one unit of BookcasePower. When power runs out, it queues a pathing search for a
 * usable bookcase of its colony group, walks to the found stand position, and consumes the
 * bookcase's growth to gain one power. TargetState on the instance carries this cycle across
 * OnNPCAtJob calls, and GetJobLocation sends the NPC to the bookcase only while the state is
 * Found. Recipe progress is kept in recipe-cooldown seconds and advanced in capped, tool-adjusted
 * steps.
 */
using System.Collections.Generic;
using System.Linq;
using AI;
using BlockEntities.Implementations;
using Newtonsoft.Json.Linq;
using NPC;
using Shared;
using Unity.Mathematics;
using Welremex;
using Welremex.Collections.Native;

namespace Jobs.Implementations.Researcher
{
	public class ResearcherSettings : BlockJobSettingsSpawnableDefault<ResearcherInstance>, IBlockJobSettingToolSets
	{
		public const string BEHAVIOUR = "researcher";
		/// <summary>
		/// Longest single research step; longer remaining work is split into random steps of 8 to
		/// 12.
		/// </summary>
		public const float MAX_STEP_SECONDS = 15f;

		public static int RoughMaxRange = 40;

		public LandmarkType BookcaseLandmark;
		public ILandmarkFilter BookcaseFilter = new FilledBookcaseFilter();
		public ToolSet Tools;
		public string OnCraftedAudio;

		/// <summary>
		/// Scratch list reused for each finished recipe and handed to the crafted callbacks; being
		/// static, it is shared by all settings instances.
		/// </summary>
		protected static List<Recipes.RecipeResult> craftingResults = new List<Recipes.RecipeResult>();

		public ResearcherSettings()
		{
			// Every item type with the researcher behaviour, on itself or on its parent, becomes a
			// job block.
			BlockTypes = ItemTypes._TypeByUShort
				.Values
				.Where(type => type.HasBehaviour(BEHAVIOUR) || (type.ParentItemType?.HasBehaviour(BEHAVIOUR) ?? false))
				.ToArray();
			JObject node = null;
			// Settings come from the first behaviour JSON found, the type's own before its
			// parent's; with none, the defaults below apply.
			for (int i = 0; i < BlockTypes.Length && node == null; i++)
			{
				if (!BlockTypes[i].HasBehaviour(BEHAVIOUR, out node))
				{
					BlockTypes[i].ParentItemType?.HasBehaviour(BEHAVIOUR, out node);
				}
			}
			NPCType = NPC.NPCType.GetByKeyNameOrDefault(node?.GetAsOrDefault("npcType", "welremex.researcher") ?? "welremex.researcher");
			Tools = ServerManager.ToolSetManager.Get(node?.GetAsOrDefault("toolset", ToolSetManager.Default) ?? ToolSetManager.Default);
			OnCraftedAudio = node?.GetAsOrDefault<string>("onCraftedAudio", null);
			string landmark = node?.GetAsOrDefault("landmarktype", "bookcase") ?? "bookcase";
			// A missing landmark type only logs a warning and leaves BookcaseLandmark at its
			// default.
			if (!ServerManager.PathingManager.LandmarkManager.TryGetLandmarkType(landmark, out BookcaseLandmark))
			{
				Log.WriteWarning("Researcher can't find " + landmark + " LandmarkType");
			}
		}

		public ToolSet GetClientShownToolSet(BlockJobInstance instance)
		{
			return Tools;
		}

		public override JobLocation GetJobLocation(BlockJobInstance instance)
		{
			if (instance is ResearcherInstance researcher && researcher.TargetState == EResearcherTarget.Found)
			{
				return new JobLocation(researcher.Target.StandPosition, false);
			}
			return new JobLocation(instance.Position, true);
		}

		public override void OnNPCAtJob(BlockJobInstance blockJobInstance, ref NPCBase.NPCState state)
		{
			// Other instance types just wait 8 to 12.
			if (blockJobInstance is not ResearcherInstance instance)
			{
				state.SetCooldown(8, 12);
				return;
			}
			state.JobIsDone = true;
			// Searching and Found return from their branches; Default and NoneFound fall through
			// to research or a new search.
			switch (instance.TargetState)
			{
				case EResearcherTarget.Searching:
					OnSearchDone(instance, ref state);
					return;
				case EResearcherTarget.Found:
					TakeFromBookcase(instance, ref state);
					return;
			}
			// Out of power: a recipe with no progress is dropped so a fresh one is picked later,
			// while one in progress is kept to finish once power is back.
			if (instance.BookcasePower <= 0)
			{
				if (instance.SelectedRecipeProgress <= 0f)
				{
					instance.SelectedRecipe = null;
				}
				StartSearchingBookcase(instance);
				state.SetCooldown(0.1, 0.4);
				return;
			}
			Research(instance, ref state);
		}

		private void OnSearchDone(ResearcherInstance instance, ref NPCBase.NPCState state)
		{
			// The path is handed back through Path.Return and only the bookcase target is kept;
			// GetJobLocation then routes the NPC to its stand position.
			System.ValueTuple<Path, TargetBookcase>? results = instance.TargetFinder.GetResults();
			if (results.HasValue)
			{
				Path.Return(results.Value.Item1);
				instance.Target = results.Value.Item2;
				instance.TargetState = EResearcherTarget.Found;
				state.SetCooldown(0.1, 0.3);
				return;
			}
			// NoneFound leads on the next visit to research, or to a new search while power is
			// still empty.
			instance.TargetState = EResearcherTarget.NoneFound;
			float idle = Welremex.Random.NextFloat(8f, 12f);
			state.SetIndicator(IndicatorState.NewMissingItemIndicator(idle, global::BlockTypes.BuiltinBlocks.Indices.bookcasefilled), true);
			instance.Owner.Statistics.RecordNPCIdleTime(NPCType, idle);
		}

		private void TakeFromBookcase(ResearcherInstance instance, ref NPCBase.NPCState state)
		{
			// The NPC must be exactly at the planned stand position; otherwise the target is
			// dropped and the cycle restarts after 3 to 4.
			if (instance.NPC.Position != instance.Target.StandPosition)
			{
				instance.Target = default;
				instance.TargetState = EResearcherTarget.Default;
				state.SetCooldown(3, 4);
				return;
			}
			Vector3Int position = instance.Target.BlockPosition;
			// Chunk unavailable: the target is kept and the take is retried after 8 to 12.
			if (!World.TryGetChunk(position.ToChunk(), out Chunk chunk))
			{
				state.SetCooldown(8, 12);
				return;
			}
			// The bookcase may be gone or unable to give growth since the search; the target is
			// then dropped, so the next visit searches again.
			if (!chunk.TryGetEntities(out var entities)
				|| !entities.TryGet(position.ToChunkLocal(), out Bookcases.BookcaseEntity bookcase)
				|| !bookcase.TryConsumeGrowth(position, chunk))
			{
				instance.Target = default;
				instance.TargetState = EResearcherTarget.Default;
				state.SetCooldown(0.8, 1.2);
				return;
			}
			// Each taken bookcase gives one power; the job's chunk is marked dirty so the new
			// power gets saved.
			instance.BookcasePower++;
			instance.ParentChunk?.SetDirty();
			// The NPC turns toward the bookcase only when it is offset in x or z, not when it is
			// straight above or below.
			if (position.x != instance.Target.StandPosition.x || position.z != instance.Target.StandPosition.z)
			{
				instance.NPC.LookAt(position.Vector);
			}
			state.SetIndicator(IndicatorState.NewItemIndicator(Welremex.Random.NextFloat(1.5f, 2.5f), bookcase.Stage.Type.ItemIndex), true);
			instance.Target = default;
			instance.TargetState = EResearcherTarget.Default;
		}

		private void StartSearchingBookcase(ResearcherInstance instance)
		{
			instance.Target = default;
			instance.TargetState = EResearcherTarget.Searching;
			// TargetFinder is set up for this instance and queued with the pathing manager;
			// OnSearchDone reads its results on the next visit while the state is Searching.
			instance.TargetFinder.Setup(instance, this);
			ServerManager.PathingManager.QueueAction(instance.TargetFinder);
		}

		private void Research(ResearcherInstance instance, ref NPCBase.NPCState state)
		{
			Colony colony = instance.Owner;
			ColonyGroup group = colony.ColonyGroup;
			instance.NPC.LookAt(instance.Position.Vector);
			ref JobInstanceTools tools = ref instance.GetJobInstanceTools();
			// PrepareUse may set ShouldMoveToToolShop, flagging the NPC for a tool shop visit.
			tools.PrepareUse(colony, ref Tools, ref state.ShouldMoveToToolShop);

			// A recipe is chosen when none is selected or the selected one has no progress; its
			// requirements leave the stockpile once, at selection.
			if (instance.SelectedRecipe == null || instance.SelectedRecipeProgress <= 0f)
			{
				JobConfigManager.GroupEntry groupEntry = ServerManager.JobConfigManager.GetGroup(new JobConfigKey(group.ColonyGroupID, NPCType, instance.CraftingConfigIndex));
				var match = Recipes.Recipe.MatchRecipe(group.RecipeData.GetAvailableRecipes(NPCType), group, groupEntry);
				switch (match.MatchType)
				{
					case Recipes.Recipe.RecipeMatchType.FoundCraftable:
						// The matched recipe's requirements could not be removed, so the choice is
						// retried shortly.
						if (!group.Stockpile.TryRemove(match.FoundRecipe.Requirements))
						{
							state.SetCooldown(0.4, 0.6);
							return;
						}
						instance.SelectedRecipe = match.FoundRecipe;
						instance.SelectedRecipeProgress = 0f;
						break;
					default:
						float idle = Welremex.Random.NextFloat(8f, 16f);
						// AllDone shows a plain idle indicator; any other unmatched result shows a
						// type the recipe is missing from the stockpile.
						if (match.MatchType == Recipes.Recipe.RecipeMatchType.AllDone)
						{
							state.SetIndicator(IndicatorState.NewIdleIndicator(idle));
						}
						else
						{
							state.SetIndicator(IndicatorState.NewMissingItemIndicator(idle, match.FoundRecipe.FindMissingType(group.Stockpile)));
						}
						colony.Statistics.RecordNPCIdleTime(NPCType, idle);
						return;
				}
			}

			Recipes.Recipe recipe = instance.SelectedRecipe;
			// Remaining time is in recipe seconds, and the tools turn it into actual seconds. A
			// remainder of up to 15 finishes in one step; a longer one advances a random 8 to 12
			// actual seconds, converted back in proportion. Example: 60 recipe seconds left that
			// the tools make 30 actual, with a step of 10, give progress 10 / 30 * 60 = 20. If the
			// actual remainder is 0 or less, the whole remainder counts, so the recipe completes.
			float remaining = recipe.Cooldown - instance.SelectedRecipeProgress;
			tools.GetTooledCooldown(remaining, out float actualRemaining);
			float step = actualRemaining <= MAX_STEP_SECONDS ? actualRemaining : Welremex.Random.NextFloat(8f, 12f);
			float progress = actualRemaining > 0f ? step / actualRemaining * remaining : remaining;
			tools.RecordUse(ref colony.Statistics, step);
			tools.ConsumeToolTime(step);
			instance.ParentChunk?.SetDirty();

			// The 0.001 tolerance lets a step landing on the cooldown count as finished despite
			// rounding. An unfinished step shows a random result with progress, and JobIsDone
			// false keeps the NPC at the job for the next step.
			if (instance.SelectedRecipeProgress + progress < recipe.Cooldown - 0.001f)
			{
				Recipes.RecipeResult shown = Recipes.RecipeResult.GetWeightedRandom(recipe.Results);
				state.SetIndicator(IndicatorState.NewItemIndicator(ServerTimeSpan.FromSeconds(step), shown.Type, instance.SelectedRecipeProgress, progress, recipe.Cooldown));
				instance.SelectedRecipeProgress += progress;
				state.JobIsDone = false;
				return;
			}

			// Results are copied into the scratch list, so the callbacks can change them without
			// altering the recipe.
			craftingResults.Clear();
			craftingResults.AddRange(recipe.Results);
			ModLoader.Callbacks.OnNPCCraftedRecipe.Invoke(instance, recipe, craftingResults);
			// Finished: the selection is cleared and one unit of bookcase power is spent.
			instance.SelectedRecipe = null;
			instance.SelectedRecipeProgress = 0f;
			instance.BookcasePower--;
			// If no results remain after the callbacks, the NPC only waits out the step; otherwise
			// the items go to its inventory and ShouldTakeItems is set.
			if (craftingResults.Count > 0)
			{
				state.Inventory.Add(craftingResults);
				instance.ShouldTakeItems = true;
				Recipes.RecipeResult result = Recipes.RecipeResult.GetWeightedRandom(craftingResults);
				state.SetIndicator(IndicatorState.NewItemIndicator(step, result.Type), true);
			}
			else
			{
				state.SetCooldown(step);
			}
			if (OnCraftedAudio != null)
			{
				AudioManager.SendAudio(instance.Position.Vector, OnCraftedAudio);
			}
		}

		/// <summary>
		/// A path problem while heading to a bookcase drops that target and asks for a quick retry
		/// at the new location; other problems show a path error.
		/// </summary>
		public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ResearcherInstance instance, ENPCJobPathingProblemDescription problem)
		{
			if (instance.TargetState == EResearcherTarget.Found)
			{
				instance.Target = default;
				instance.TargetState = EResearcherTarget.Default;
				return ENPCJobPathingProblemResult.QuickRetryNewLocation;
			}
			return ENPCJobPathingProblemResult.ShowPathError;
		}

		/// <summary>
		/// Landmark filter for the bookcase search: with the colony group as context, it keeps only
		/// landmarks that are bookcase entities owned by that group with a stage index above 0.
		/// </summary>
		public class FilledBookcaseFilter : ILandmarkFilter
		{
			public void CheckLandmarks(int3 chunkPos, object context, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
			{
				// A wrong context, an unavailable chunk or a chunk without entities clears every
				// candidate.
				if (context is not ColonyGroup colony || !World.TryGetChunk(chunkPos, out var chunk) || !chunk.TryGetEntities(out var entityChunk))
				{
					plausibleLandmarks.Clear();
					return;
				}
				// Iterates backwards, so RemoveAt does not shift entries not yet visited.
				for (var i = plausibleLandmarks.Count - 1; i >= 0; i--)
				{
					ref var chunkBlock = ref plausibleLandmarks.GetValueAtIndex(ref i).Landmark.Location;
					Bookcases.BookcaseEntity bookcase;
					// Locations outside this chunk are looked up by world position in the chunk
					// that holds them.
					if (chunkBlock.IsInBounds)
					{
						if (entityChunk.TryGet(chunkBlock, out bookcase) && IsUsable(bookcase, colony))
						{
							continue;
						}
					}
					else
					{
						var pos = (Vector3Int)chunkBlock.ToWorld(chunkPos);
						if (World.TryGetChunk(pos.ToChunk(), out var otherChunk)
							&& otherChunk.TryGetEntities(out var otherEntities)
							&& otherEntities.TryGet(pos.ToChunkLocal(), out bookcase)
							&& IsUsable(bookcase, colony))
						{
							continue;
						}
					}
					plausibleLandmarks.RemoveAt(i);
				}
			}

			/// <summary>
			/// The owner must be set and in the same colony group, and stage index 0 never
			/// qualifies.
			/// </summary>
			private static bool IsUsable(Bookcases.BookcaseEntity bookcase, ColonyGroup colony)
			{
				return bookcase.Owner != null && bookcase.Owner.ColonyGroup == colony && bookcase.Stage.Index > 0;
			}
		}
	}
}
