/*
 * Holds one wisteria farmer's state: the target tree, its TargetState, and a TreeFinderJob that
 * the same instance reuses for every search. WisteriaSettings calls Setup and queues the finder,
 * the pathing manager runs PathingThreadAction, and WisteriaSettings reads GetResults on the NPC's
 * next visit. Pathing problems are passed to WisteriaSettings, which decides how to retry.
 */
using AI;
using NPC;
using Welremex;
using Shared;
using Unity.Mathematics;

namespace Jobs.Implementations.Wisteria {
    [ModLoader.ModManager]
    public class WisteriaFarmerInstance : BlockJobInstance {
        public ETarget TargetState = ETarget.Default;
        public TargetTree Target;
        public readonly TreeFinderJob TargetFinder = new TreeFinderJob();

        public class TreeFinderJob : PathingManager.IPathingThreadAction
        {
            private Vector3Int startPosition;
            private WisteriaSettings settings;
            private TargetTree? foundTarget;

            /// <summary>
            /// Setup clears the previous result, so a reused finder never returns an earlier tree.
            /// </summary>
            public void Setup(WisteriaFarmerInstance instance, WisteriaSettings settings) {
                startPosition = instance.NPC.Position;
                this.settings = settings;
                foundTarget = null;
            }

            public void PathingThreadAction(PathingManager.PathingContext context) {
                // A result is stored only on Success; every other outcome leaves the result null.
                switch (context.Pathing.TryFindClosestLandmark(ref context, startPosition, settings.WisteriaLandmark, WisteriaSettings.RoughMaxRange, out var blockPosition, out var standPosition)) {
                    case PathFinder.ELandmarkPathFindingResult.Success:
                        foundTarget = new TargetTree {BlockPosition = blockPosition, StandPosition = standPosition};
                        break;
                }
            }

            public TargetTree? GetResults() {
                return foundTarget;
            }
        }

        public override ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem) {
            // Falls back to ShowPathError when the settings are not WisteriaSettings.
            return (Settings as WisteriaSettings)?.OnNPCJobPathingProblem(this, problem) ?? ENPCJobPathingProblemResult.ShowPathError;
        }
    }
}
