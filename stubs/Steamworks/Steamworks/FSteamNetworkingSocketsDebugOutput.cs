// Stand-in for Steamworks.NET's FSteamNetworkingSocketsDebugOutput: the function that receives Steam networking's log lines.
using System.Text;

namespace Steamworks
{
	public delegate void FSteamNetworkingSocketsDebugOutput(ESteamNetworkingSocketsDebugOutputType nType, StringBuilder pszMsg);
}
