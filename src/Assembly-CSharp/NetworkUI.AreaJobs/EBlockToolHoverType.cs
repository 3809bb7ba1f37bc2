/*
 * Chooses which condition turns the block tool hover green; GreenIfNPCCanStand is zero and is the
 * default.
 */
namespace NetworkUI.AreaJobs;

public enum EBlockToolHoverType
{
	GreenIfNPCCanStand,
	GreenIfMineable,
	GreenIfConstructionNear,
	GreenIfWaterNear
}
