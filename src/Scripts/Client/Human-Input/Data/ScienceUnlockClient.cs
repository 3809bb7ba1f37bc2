/*
 * Pairs an unlock kind with a 32-bit payload whose meaning depends on that kind; the default value
 * has kind Invalid and payload 0.
 */
namespace Shared
{
    public struct ScienceUnlockClient
    {
        public enum EType : byte
        {
            Invalid,
            Recipe,
            NPCType,
            ThreatIncrease
        }

        public ScienceUnlockClient(EType unlockType, uint payload)
        {
            this.UnlockType = unlockType;
            this.Payload = payload;
        }

        public EType UnlockType;
        public uint Payload;
    }
}
