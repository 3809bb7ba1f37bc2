/*
 * Reader/writer spin lock held in one int. The low bits count readers, and bit 30 marks a writer.
 * A writer first sets the bit, which blocks new readers, then spins until the existing readers
 * leave. Entry waits spin with SpinWait and throw TimeoutException after about 2.5 s. The lock is
 * not reentrant: a writer calling EnterWriter or EnterReader again spins until that timeout.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Welremex.Threading
{
	public struct ReadWriteSpinLock
	{
		private const uint TIMEOUT_MS = 2500u;

		private const int WriterCountMask = 1 << 30;

		private int state;

		public bool IsLockedReader
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// Readers hold the lock when the count is positive and the writer bit is clear.
				return state > 0 && state < WriterCountMask;
			}
		}

		public bool IsLockedWriter
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return state >= WriterCountMask;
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

		/// <summary>
		/// Calls are compiled out unless UNITY_ASSERTIONS is defined, and the body is empty.
		/// </summary>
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
			int currentState = state;
			// Fast path: one compare-exchange adding a reader. Any contention goes to the spinning
			// loop.
			if (currentState >= WriterCountMask || Interlocked.CompareExchange(ref state, currentState + 1, currentState) != currentState)
			{
				EnterReaderSpinning();
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnterWriter()
		{
			int currentState = state;
			if (currentState >= WriterCountMask || Interlocked.CompareExchange(ref state, currentState | WriterCountMask, currentState) != currentState)
			{
				EnterWriterLoop();
			}
			// The writer bit is already set, so new readers are held off. State equals exactly the
			// bit once the reader count drains to 0.
			var spinWait = new SpinWait();
			while (state != WriterCountMask)
			{
				spinWait.SpinOnce();
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitReader()
		{
			for (int currentState = state; Interlocked.CompareExchange(ref state, currentState - 1, currentState) != currentState; currentState = state)
			{
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitWriter()
		{
			// Writing 0 drops the writer bit; readers cannot be present at this point.
			for (int currentState = state; Interlocked.CompareExchange(ref state, 0, currentState) != currentState; currentState = state)
			{
			}
		}

		private void EnterReaderSpinning()
		{
			var spinWait = new SpinWait();
			uint tickCount = (uint)System.Environment.TickCount;
			for (int currentState = state; currentState >= WriterCountMask || Interlocked.CompareExchange(ref state, currentState + 1, currentState) != currentState; currentState = state)
			{
				// The clock is read only when the next spin would yield. The unsigned difference
				// survives TickCount wrapping: a start at int.MaxValue-100 and a now of
				// int.MinValue+100 give 201.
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
			for (int currentState = state; currentState >= WriterCountMask || Interlocked.CompareExchange(ref state, currentState | WriterCountMask, currentState) != currentState; currentState = state)
			{
				if (spinWait.NextSpinWillYield && (uint)(System.Environment.TickCount - (int)tickCount) > TIMEOUT_MS)
				{
					throw new System.TimeoutException("Locking took too long; probably deadlocking!");
				}
				spinWait.SpinOnce();
			}
		}
	}
}
