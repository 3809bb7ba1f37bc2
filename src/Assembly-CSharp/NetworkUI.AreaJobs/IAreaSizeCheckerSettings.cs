/*
 * Mutable limits for area size checks: a surface area range, box height, farmable columns and
 * allowed block names.
 */
namespace NetworkUI.AreaJobs;

public interface IAreaSizeCheckerSettings
{
	int MaxSurfaceArea { get; set; }

	int MinSurfaceArea { get; set; }

	int MaxBoxHeight { get; set; }

	int MinFarmableColumns { get; set; }

	string[] AllowedBlockNames { get; set; }
}
