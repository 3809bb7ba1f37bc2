using System.Runtime.CompilerServices;

namespace Welremex.Collections.Native
{
	/// <summary>
	/// Native spin lock. This is simple data structure for locking and releasing threads with
	/// low latches.
	/// <br></br>
	/// NOTE: DANGER! MAKE SURE THAT YOU RELEASE LOCKS EVEN IN A CASE OF AN EXCEPTION!
	/// </summary>
	public struct UnsafeNativeSpinLock
	{
		/// <summary>
		/// 0 means free and 1 means held.
		/// </summary>
		int state;

		public bool IsLocked
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => state != 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Enter()
		{
			// Only one thread can swap 0 to 1. Others busy-wait without yielding. There is no
			// reentrancy, so a second Enter on the holding thread spins forever.
			while (System.Threading.Interlocked.CompareExchange(ref state, 1, 0) != 0)
			{
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Exit()
		{
			// Exit does not check which thread holds the lock.
			System.Threading.Volatile.Write(ref state, 0);
		}
	}
}
