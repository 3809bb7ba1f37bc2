// Stand-in for Steamworks.NET's EResult: Steam's result codes.
namespace Steamworks
{
	public enum EResult
	{
		k_EResultOK = 1,
		k_EResultNoConnection = 3,
		k_EResultInvalidParam = 8,
		k_EResultInvalidState = 11,
		k_EResultLimitExceeded = 25,
		k_EResultIgnored = 41
	}
}
