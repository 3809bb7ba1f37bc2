// Stand-in for Mono.Nat's NatUtility: searches for port-mapping routers; none is here, so DeviceFound never fires.
using System;

namespace Mono.Nat
{
	public static class NatUtility
	{
		private static readonly object locker = new object();
		private static bool isSearching;

		public static event EventHandler<DeviceEventArgs> DeviceFound;

		public static bool IsSearching
		{
			get
			{
				lock (locker)
				{
					return isSearching;
				}
			}
		}

		public static void StartDiscovery(params NatProtocol[] devices)
		{
			lock (locker)
			{
				isSearching = true;
			}
		}

		public static void StopDiscovery()
		{
			lock (locker)
			{
				isSearching = false;
			}
		}
	}
}
