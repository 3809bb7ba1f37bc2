/*
 * Network UI element that spawns itself under a RectTransform using insets and a width, and
 * serializes itself to a ByteBuilder.
 */
using Welremex;
using UnityEngine;
namespace NetworkUI;

public interface IItem
{
	SpawnResult Spawn(NetworkMenu rootMenu, RectTransform rectParent, float insetTop, float insetSide, float width);

	void Serialize(ByteBuilder b);
}
