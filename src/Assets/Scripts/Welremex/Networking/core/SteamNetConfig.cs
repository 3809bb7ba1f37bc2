/*
 * Collects per-connection Steam networking settings: simulated packet loss, lag, reordering and
 * duplication, plus send buffer size and send-rate bounds. ToArray turns each field that differs
 * from its default into a typed Steam config entry. It returns null when none differ, and the
 * SocketWrapper factories accept null as zero options. Each DefaultValue attribute matches its
 * field's initializer and the value ToArray compares against, so a default has to change in all
 * three places. The factories also read SendRateMin/Max back out of the array to set their clamp
 * bounds.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Steamworks;

namespace Welremex.Networking
{
    /// <summary>
    /// <see href="https://partner.steamgames.com/doc/api/steamnetworkingtypes#ESteamNetworkingConfigurationValue"/>
    /// </summary>
    public class SteamNetConfig
    {
        /// <summary>
        /// Fake fields map one-to-one onto Steam's fake-network options: floats go out as Float
        /// entries and ints as Int32 entries. Zero leaves Steam's own setting in place.
        /// </summary>
        [DefaultValue(0f)]
        public float FakePacketLossSend = 0;
        [DefaultValue(0f)]
        public float FakePacketLossReceive = 0;
        [DefaultValue(0)]
        public int FakePacketLagSend = 0;
        [DefaultValue(0)]
        public int FakePacketLagReceive = 0;
        [DefaultValue(0f)]
        public float FakePacketReorderSend = 0;
        [DefaultValue(0f)]
        public float FakePacketReorderReceive = 0;
        [DefaultValue(0)]
        public int FakePacketReorderTime = 0;
        [DefaultValue(0f)]
        public float FakePacketDuplicatingSend = 0;
        [DefaultValue(0f)]
        public float FakePacketDuplicatingReceive = 0;
        [DefaultValue(0)]
        public int FakePacketDuplicatingTime = 0;
        /// <summary>
        /// Defaults to SocketWrapper.MAX_SIZE (512 KiB), and only a different size is sent to
        /// Steam.
        /// </summary>
        [DefaultValue(SocketWrapper.MAX_SIZE)]
        public int SendBufferSize = SocketWrapper.MAX_SIZE;
        /// <summary>
        /// Zero means the entry is not sent, and the SocketWrapper factories then fall back to
        /// their own 8 KiB/s and 10 MiB/s clamp bounds.
        /// </summary>
        [DefaultValue(0)]
        public int SendRateMin = 0;
        [DefaultValue(0)]
        public int SendRateMax = 0;

        /// <summary>
        /// Entries appear in the fixed order of the calls below, at most one per field, so the
        /// array holds between 0 and 13 entries.
        /// </summary>
        public SteamNetworkingConfigValue_t[] ToArray()
        {
            List<SteamNetworkingConfigValue_t> values = new List<SteamNetworkingConfigValue_t>();
            //only encode if not default

            void AddSettingInt(ESteamNetworkingConfigValue type, int val, int def)
            {
                // Any value other than the default is emitted unchanged, including negatives; no
                // range check is made here.
                if (val != def)
                {
                    values.Add(new SteamNetworkingConfigValue_t
                    {
                        m_eDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32,
                        m_eValue = type,
                        m_val = new SteamNetworkingConfigValue_t.OptionValue
                        {
                            m_int32 = val
                        }
                    });
                }
            }
            void AddSettingFloat(ESteamNetworkingConfigValue type, float val, float def)
            {
                // The comparison is exact, and because -0f equals 0f, both count as default and
                // are left out.
                if (val != def)
                {
                    values.Add(new SteamNetworkingConfigValue_t
                    {
                        m_eDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Float,
                        m_eValue = type,
                        m_val = new SteamNetworkingConfigValue_t.OptionValue
                        {
                            m_float = val
                        }
                    });
                }
            }

            AddSettingFloat(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLoss_Send, FakePacketLossSend, 0);
            AddSettingFloat(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLoss_Recv, FakePacketLossReceive, 0);

            AddSettingInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLag_Send, FakePacketLagSend, 0);
            AddSettingInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLag_Recv, FakePacketLagReceive, 0);

            AddSettingFloat(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketReorder_Send, FakePacketReorderSend, 0);
            AddSettingFloat(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketReorder_Recv, FakePacketReorderReceive, 0);
            AddSettingInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketReorder_Time, FakePacketReorderTime, 0);

            AddSettingFloat(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketDup_Send, FakePacketDuplicatingSend, 0);
            AddSettingFloat(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketDup_Recv, FakePacketDuplicatingReceive, 0);
            AddSettingInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketDup_TimeMax, FakePacketDuplicatingTime, 0);
            
            // Compared against MAX_SIZE rather than zero, matching this field's initializer.
            AddSettingInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize, SendBufferSize, SocketWrapper.MAX_SIZE);
            //note: without these below, you cant send >128kb/s
            AddSettingInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, SendRateMin, 0);
            AddSettingInt(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, SendRateMax, 0);

            if(values.Count == 0)
            {
                //if we have no values, return a null
                //java does exist after all :)
                return null;
            }
            return values.ToArray();
        }
    }
}
