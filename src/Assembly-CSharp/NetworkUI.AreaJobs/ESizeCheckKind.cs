/*
 * Area size check kinds; Standard is zero, which is the default for unset fields.
 */
namespace NetworkUI.AreaJobs;

public enum ESizeCheckKind
{
	Standard,
	BlockFarm,
	Forest
}
