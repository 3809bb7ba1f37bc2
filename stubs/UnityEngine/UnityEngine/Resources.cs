// Stand-in for Unity's UnityEngine.Resources: loading assets built into the player; the server is built with none, so nothing is found.
namespace UnityEngine
{
	public static class Resources
	{
		public static T Load<T>(string path) where T : Object
		{
			return null;
		}
	}
}
