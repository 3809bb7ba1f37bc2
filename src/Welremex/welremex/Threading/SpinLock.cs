/*
 * Mutual-exclusion spin lock on one int: 0 means free and 1 means held. Enter tries one
 * compare-exchange and then spins, throwing TimeoutException after about 2.5 s of contention.
 * TryEnterNoSpin makes a single attempt. The lock is not reentrant: a holder calling Enter again
 * spins until the timeout.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Welremex.Threading
{
	public struct SpinLock
	{
		private const uint TIMEOUT_MS = 2500u;

		private int state;

		public bool IsLocked
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return state != 0;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Enter()
		{
			if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
			{
				EnterSpin();
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryEnterNoSpin()
		{
			return Interlocked.CompareExchange(ref state, 1, 0) == 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Exit()
		{
			// A volatile write publishes the release, so the next acquirer sees writes made inside
			// the lock.
			Volatile.Write(ref state, 0);
		}

		private void EnterSpin()
		{
			var spinWait = new SpinWait();
			uint tickCount = (uint)System.Environment.TickCount;
			while (Interlocked.CompareExchange(ref state, 1, 0) != 0)
			{
				// The tick count is checked only when the next spin would yield; the unsigned
				// difference handles TickCount wrapping.
				if (spinWait.NextSpinWillYield && (uint)(System.Environment.TickCount - (int)tickCount) > TIMEOUT_MS)
				{
					throw new System.TimeoutException("Locking took too long; probably deadlocking!");
				}
				spinWait.SpinOnce();
			}
		}
	}
}
