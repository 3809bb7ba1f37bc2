/*
 * Wraps a received native Steam networking message pointer. GetMessage copies out its header,
 * whose data pointer stays valid only until Dispose releases the message once and zeroes the
 * pointer.
 */
using Welremex.Collections;
using Steamworks;
using System;
using System.Runtime.InteropServices;

namespace Welremex.Networking
{
    public struct MessageWrapper : IDisposable
    {
        private IntPtr ptr;

        public MessageWrapper(IntPtr ptr)
        {
            this.ptr = ptr;
        }

        public SteamNetworkingMessage_t GetMessage()
        {
            return Marshal.PtrToStructure<SteamNetworkingMessage_t>(this.ptr);
        }

        public void Dispose()
        {
            if(ptr != IntPtr.Zero)
            {
                SteamNetworkingMessage_t.Release(ptr);
                ptr = IntPtr.Zero;
            }
        }
    }
}
