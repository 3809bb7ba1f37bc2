/*
 * Reader/writer spin lock whose writer can nest and can also take reader locks on its own thread.
 * One int packs a 24-bit reader count with a writer nesting count stored above it, and the owning
 * thread's managed id is recorded once readers have drained. Other threads wait in SpinWait loops
 * that throw TimeoutException after about 2.5 s.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Welremex.Threading
{
	public struct ReadWriteSpinLockRecursiveWriter
	{
		private const uint TIMEOUT_MS = 2500u;

		/// <summary>
		/// Readers count in the low 24 bits, up to 16,777,215. Each writer level adds 1&lt;&lt;24,
		/// so one writer with two readers is 16,777,218.
		/// </summary>
		private const int ReaderCountMask = (1 << 24) - 1;

		private const int WriterCountIncrementer = 1 << 24;

		private int state;

		/// <summary>
		/// Set once a writer owns the lock outright; reset to -1 when the final writer level exits
		/// with no readers.
		/// </summary>
		private int lastWriteThreadID;

		public bool IsLockedReader
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return state > 0 && state < WriterCountIncrementer;
			}
		}

		public bool IsLockedWriter
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return state >= WriterCountIncrementer;
			}
		}

		public bool IsLockedWriterThisThread
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// The thread check avoids treating another thread's nested writer as our own.
				return state >= WriterCountIncrementer && Thread.CurrentThread.ManagedThreadId == this.lastWriteThreadID;
			}
		}

		public bool IsLocked
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return state != 0;
			}
		}

		[System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
		public void AssertIsLocked()
		{

		}

		[System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
		public void AssertIsLockedWriter()
		{

		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnterReader()
		{
			// With no writer, it adds a reader by compare-exchange. With a writer held by this
			// thread, it may add a reader anyway. A failed exchange with no writer goes to the
			// spinning path rather than retrying here.
			while (true)
			{
				int currentState = state;
				if (currentState < WriterCountIncrementer)
				{
					if (Interlocked.CompareExchange(ref state, currentState + 1, currentState) == currentState)
					{
						return;
					}
					break;
				}
				if (lastWriteThreadID != Thread.CurrentThread.ManagedThreadId)
				{
					break;
				}
				if (Interlocked.CompareExchange(ref state, currentState + 1, currentState) == currentState)
				{
					return;
				}
			}
			EnterReaderSpinning();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnterWriter()
		{
			int currentState;
			while (true)
			{
				currentState = state;
				// The writer count is added even while readers are present, which blocks new
				// readers from other threads; the loop below then waits for the current ones to
				// leave.
				if (currentState < WriterCountIncrementer)
				{
					if (Interlocked.CompareExchange(ref state, currentState + WriterCountIncrementer, currentState) != currentState)
					{
						EnterWriterLoop();
					}
					break;
				}
				if (lastWriteThreadID != Thread.CurrentThread.ManagedThreadId)
				{
					EnterWriterLoop();
					break;
				}
				// Nested entry by the owner returns at once, skipping the reader wait and the id
				// update.
				if (Interlocked.CompareExchange(ref state, currentState + WriterCountIncrementer, currentState) == currentState)
				{
					return;
				}
			}
			// Spin while readers are busy (if someone enters a reader lock while holding a writer we can deadlock!)
			SpinWait spinner = new SpinWait();
			for (currentState = state; (currentState & ReaderCountMask) != 0; currentState = state)
			{
				spinner.SpinOnce();
			}
			// Recorded only after readers have drained, so other threads cannot match this id
			// before the owner holds the lock alone.
			lastWriteThreadID = Thread.CurrentThread.ManagedThreadId;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitReader()
		{
			// Drops one reader whether or not writer bits are set.
			for (int currentState = state; Interlocked.CompareExchange(ref state, currentState - 1, currentState) != currentState; currentState = state)
			{
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitWriter()
		{
			int currentState;
			do
			{
				currentState = state;
				// Exactly one writer level with no readers means this exit frees the lock, so
				// ownership is cleared before the final exchange.
				if (currentState == WriterCountIncrementer)
				{
					this.lastWriteThreadID = -1;
				}
			}
			while (Interlocked.CompareExchange(ref state, currentState - WriterCountIncrementer, currentState) != currentState);
		}

		private void EnterReaderSpinning()
		{
			var spinWait = new SpinWait();
			uint tickCount = (uint)System.Environment.TickCount;
			for (int currentState = state; currentState >= WriterCountIncrementer || Interlocked.CompareExchange(ref state, currentState + 1, currentState) != currentState; currentState = state)
			{
				if (spinWait.NextSpinWillYield && (uint)(System.Environment.TickCount - (int)tickCount) > TIMEOUT_MS)
				{
					throw new System.TimeoutException("Locking took too long; probably deadlocking!");
				}
				spinWait.SpinOnce();
			}
		}

		private void EnterWriterLoop()
		{
			var spinWait = new SpinWait();
			uint tickCount = (uint)System.Environment.TickCount;
			while (true)
			{
				int currentState = state;
				int observedState = currentState;
				// A writer is present: only the recorded owner may nest. Other threads fall
				// through to the timeout check and spin.
				if (observedState >= WriterCountIncrementer)
				{
					int managedThreadId = Thread.CurrentThread.ManagedThreadId;
					if (lastWriteThreadID == managedThreadId)
					{
						if (Interlocked.CompareExchange(ref state, currentState + WriterCountIncrementer, currentState) == currentState)
						{
							break;
						}
						continue;
					}
				}
				else if (Interlocked.CompareExchange(ref state, currentState + WriterCountIncrementer, currentState) == currentState)
				{
					break;
				}
				// Unsigned tick difference, so TickCount wrapping does not break the 2500 ms
				// check.
				if (spinWait.NextSpinWillYield && (uint)(System.Environment.TickCount - (int)tickCount) > TIMEOUT_MS)
				{
					throw new System.TimeoutException("Locking took too long; probably deadlocking!");
				}
				spinWait.SpinOnce();
			}
		}
	}
}
