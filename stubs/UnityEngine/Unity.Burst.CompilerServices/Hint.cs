// Stand-in for Unity's Unity.Burst.CompilerServices.Hint: branch hints, which return the condition unchanged.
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
	}
}
