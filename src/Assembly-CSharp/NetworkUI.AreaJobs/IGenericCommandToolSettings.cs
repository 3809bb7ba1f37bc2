/*
 * Tool description with minimum and maximum 3D and 2D block counts and heights, a flag that allows
 * only one area, and free-form JObject data.
 */
using Newtonsoft.Json.Linq;
namespace NetworkUI.AreaJobs;

public interface IGenericCommandToolSettings : IToolDescription
{
	int Minimum3DBlockCount { get; set; }

	int Maximum3DBlockCount { get; set; }

	int Minimum2DBlockCount { get; set; }

	int Maximum2DBlockCount { get; set; }

	int MinimumHeight { get; set; }

	int MaximumHeight { get; set; }

	bool OneAreaOnly { get; set; }

	JObject JSONData { get; set; }
}
