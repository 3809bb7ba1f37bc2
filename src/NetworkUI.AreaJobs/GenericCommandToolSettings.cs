/*
 * Plain property bag for a generic command tool: keys, minimum and maximum block counts in 2D and
 * 3D, height limits, a one-area flag, and free-form JSON in JSONData.
 */
using Newtonsoft.Json.Linq;

namespace NetworkUI.AreaJobs
{
	public class GenericCommandToolSettings : IGenericCommandToolSettings
	{
		public string TranslationKey { get; set; }

		public string Key { get; set; }

		public string NPCTypeKey { get; set; }

		public int Minimum3DBlockCount { get; set; }

		public int Maximum3DBlockCount { get; set; }

		public int Minimum2DBlockCount { get; set; }

		public int Maximum2DBlockCount { get; set; }

		public int MinimumHeight { get; set; }

		public int MaximumHeight { get; set; }

		public bool OneAreaOnly { get; set; }

		public JObject JSONData { get; set; }
	}
}
