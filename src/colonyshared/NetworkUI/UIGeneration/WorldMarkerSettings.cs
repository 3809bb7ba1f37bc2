/*
 * Plain data for a world marker: a key, a display name, a position, an icon file ID, and a
 * ToggleOn mode (Always or ItemHeld) paired with a ToggleItem name. The alias makes position this
 * project's Vector3Int.
 */
using Vector3Int = Welremex.Vector3Int;

namespace colonyshared.NetworkUI.UIGeneration
{
	public class WorldMarkerSettings
	{
		public enum ToggleType : byte
		{
			Always,
			ItemHeld
		}

		public string Key;
		public string DisplayName;
		public Vector3Int position;
		public FileTable.FileID Icon;
		public ToggleType ToggleOn;
		public string ToggleItem;
	}
}
