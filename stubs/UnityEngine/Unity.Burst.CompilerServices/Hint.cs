// Stand-in for Unity's Unity.Burst.CompilerServices.Hint: branch hints and assumptions for the compiler; conditions pass through unchanged.
namespace Unity.Burst.CompilerServices
{
	public static class Hint
	{
		public static bool Likely(bool condition)
		{
			return condition;
		}

		public static bool Unlikely(bool condition)
		{
			return condition;
		}

		public static void Assume(bool condition)
		{
		}
	}
}
