// Stand-in for Unity's UnityEngine.Light: a light in the scene; the server draws nothing.
namespace UnityEngine
{
	public sealed class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
	}
}
