// Stand-in for Mono.Nat's DeviceEventArgs: the router that a search found.
using System;

namespace Mono.Nat
{
	public class DeviceEventArgs : EventArgs
	{
		public DeviceEventArgs(INatDevice device)
		{
			Device = device;
		}

		public INatDevice Device { get; }
	}
}
