// Stand-in for Unity's UnityEngine.RectOffset: margins on the sides of a rectangle; a server lays nothing out, so there are none.
namespace UnityEngine
{
	public sealed class RectOffset
	{
		public int horizontal
		{
			get
			{
				return 0;
			}
		}
	}
}
