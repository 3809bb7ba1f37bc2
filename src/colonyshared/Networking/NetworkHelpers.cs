/*
 * Returns the string unchanged, or the empty string when it is null.
 */
namespace colonyshared.Networking
{
	public static class NetworkHelpers
	{
		public static string GetEmptyString(string text)
		{
			return text ?? string.Empty;
		}
	}
}
