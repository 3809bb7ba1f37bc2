// Stand-in for Unity's UnityEngine.Screen: the size of the window; a server has none.
namespace UnityEngine
{
	public static class Screen
	{
		public static int width
		{
			get
			{
				return 0;
			}
		}

		public static int height
		{
			get
			{
				return 0;
			}
		}
	}
}
