/*
 * A candidate landmark connection with its distance and a heuristic offset for ranking.
 */
namespace AI
{
	public struct PlausibleLandmark
	{
		public float Distance;
		public float HeuristicOffset;
		public LandmarkConnection Landmark;
	}
}
