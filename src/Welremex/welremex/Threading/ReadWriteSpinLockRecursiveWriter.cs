using System.Runtime.CompilerServices;
using System.Threading;

namespace Welremex.Threading
{
	public struct ReadWriteSpinLockRecursiveWriter
	{
		private const uint TIMEOUT_MS = 2500u;

		private const int ReaderCountMask = (1 << 24) - 1;

		private const int WriterCountIncrementer = 1 << 24;

		private int state;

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
			while (true)
			{
				int num = state;
				if (num < WriterCountIncrementer)
				{
					if (Interlocked.CompareExchange(ref state, num + 1, num) == num)
					{
						return;
					}
					break;
				}
				if (lastWriteThreadID != Thread.CurrentThread.ManagedThreadId)
				{
					break;
				}
				if (Interlocked.CompareExchange(ref state, num + 1, num) == num)
				{
					return;
				}
			}
			EnterReaderSpinning();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnterWriter()
		{
			int num;
			while (true)
			{
				num = state;
				if (num < WriterCountIncrementer)
				{
					if (Interlocked.CompareExchange(ref state, num + WriterCountIncrementer, num) != num)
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
				if (Interlocked.CompareExchange(ref state, num + WriterCountIncrementer, num) == num)
				{
					return;
				}
			}
			// Spin while readers are busy (if someone enters a reader lock while holding a writer we can deadlock!)
			SpinWait spinner = new SpinWait();
			for (num = state; (num & ReaderCountMask) != 0; num = state)
			{
				spinner.SpinOnce();
			}
			lastWriteThreadID = Thread.CurrentThread.ManagedThreadId;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitReader()
		{
			for (int num = state; Interlocked.CompareExchange(ref state, num - 1, num) != num; num = state)
			{
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitWriter()
		{
			int num;
			do
			{
				num = state;
				if (num == WriterCountIncrementer)
				{
					this.lastWriteThreadID = -1;
				}
			}
			while (Interlocked.CompareExchange(ref state, num - WriterCountIncrementer, num) != num);
		}

		private void EnterReaderSpinning()
		{
			var spinWait = new SpinWait();
			uint tickCount = (uint)System.Environment.TickCount;
			for (int num = state; num >= WriterCountIncrementer || Interlocked.CompareExchange(ref state, num + 1, num) != num; num = state)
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
				int num = state;
				int num2 = num;
				if (num2 >= WriterCountIncrementer)
				{
					int managedThreadId = Thread.CurrentThread.ManagedThreadId;
					if (lastWriteThreadID == managedThreadId)
					{
						if (Interlocked.CompareExchange(ref state, num + WriterCountIncrementer, num) == num)
						{
							break;
						}
						continue;
					}
				}
				else if (Interlocked.CompareExchange(ref state, num + WriterCountIncrementer, num) == num)
				{
					break;
				}
				if (spinWait.NextSpinWillYield && (uint)(System.Environment.TickCount - (int)tickCount) > TIMEOUT_MS)
				{
					throw new System.TimeoutException("Locking took too long; probably deadlocking!");
				}
				spinWait.SpinOnce();
			}
		}
	}
}
