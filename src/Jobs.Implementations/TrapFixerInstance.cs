/*
 * A block job instance that holds one trap target and runs a background search for it.
 * TrapFinderJob copies the colony group, the NPC position and the settings in Setup. It then runs
 * a closest-landmark search on the pathing thread and hands back the trap and stand positions
 * through GetResults. Pathing problems go to TrapFixerJobSettings when Settings is of that type;
 * otherwise the path error is shown.
 */
using AI;
using Welremex;

namespace Jobs.Implementations
{
	public class TrapFixerInstance : BlockJobInstance
	{
		public ETargetState TargetState = ETargetState.Default;
		public TrapTarget Target;
		public TrapFinderJob TrapFinder;

		public enum ETargetState : byte
		{
			Default,
			Found,
			NoneFound
		}

		public struct TrapTarget
		{
			public Vector3Int TrapPosition;
			public Vector3Int StandPosition;
		}

		public override ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
		{
			return (Settings as TrapFixerJobSettings)?.OnNPCJobPathingProblem(this, problem) ?? ENPCJobPathingProblemResult.ShowPathError;
		}

		public class TrapFinderJob : PathingManager.IPathingThreadAction
		{
			private Vector3Int startPosition;
			private ColonyGroup owner;
			private TrapFixerJobSettings settings;
			private Path foundPath;
			private TrapTarget? foundTarget;

			/// <summary>
			/// Call this before PathingThreadAction. It reads instance.NPC, so an NPC must be
			/// assigned, and it clears any result left from an earlier search.
			/// </summary>
			public void Setup(TrapFixerInstance instance, TrapFixerJobSettings settings)
			{
				owner = instance.Owner.ColonyGroup;
				startPosition = instance.NPC.Position;
				this.settings = settings;
				foundTarget = null;
				foundPath = null;
			}

			public void PathingThreadAction(PathingManager.PathingContext context)
			{
				// Only a Success result stores a target. Any other outcome leaves foundTarget
				// null, as Setup left it.
				switch (context.Pathing.TryFindClosestLandmark(ref context, startPosition, settings.TrapLandmark, settings.Filter, owner, TrapFixerJobSettings.RoughMaxRange, out var blockPosition, out var standPosition, out foundPath, true, 3500))
				{
					case PathFinder.ELandmarkPathFindingResult.Success:
						foundTarget = new TrapTarget { TrapPosition = blockPosition, StandPosition = standPosition };
						break;
				}
			}

			public TrapTarget? GetResults()
			{
				// The found path itself is not used. It is handed back through Path.Return and
				// cleared, so only the target leaves this object.
				if (foundPath != null)
				{
					Path.Return(foundPath);
					foundPath = null;
				}
				return foundTarget;
			}
		}
	}
}
