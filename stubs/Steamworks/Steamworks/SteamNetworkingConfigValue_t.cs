// Stand-in for Steamworks.NET's SteamNetworkingConfigValue_t: one Steam networking setting with its value.
using System.Runtime.InteropServices;

namespace Steamworks
{
	public struct SteamNetworkingConfigValue_t
	{
		public ESteamNetworkingConfigValue m_eValue;
		public ESteamNetworkingConfigDataType m_eDataType;
		public OptionValue m_val;

		[StructLayout(LayoutKind.Explicit)]
		public struct OptionValue
		{
			[FieldOffset(0)]
			public int m_int32;

			[FieldOffset(0)]
			public long m_int64;

			[FieldOffset(0)]
			public float m_float;
		}
	}
}
