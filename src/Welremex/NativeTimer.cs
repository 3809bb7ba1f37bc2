/*
 * Measures elapsed time as profiler timestamp ticks, summed over one or more start/stop intervals.
 * Start records a starting timestamp, Stop adds the finished interval to the total, and
 * ElapsedTicks also counts the live interval while running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Unity.Profiling.LowLevel.Unsafe;

namespace Welremex {
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeTimer {
		public long _elapsedTicks;
		public long _startedTicks;
		[MarshalAs(UnmanagedType.U1)]
		public bool _isRunning;

		public long ElapsedTicks {
			get {
				if (!this._isRunning) {
					return this._elapsedTicks;
				}

				long timestamp = ProfilerUnsafeUtility.Timestamp;
				return (timestamp - _startedTicks) + _elapsedTicks;
			}
		}

		public double ElapsedMillisecondsF64 {
			get {
				var ratio = ProfilerUnsafeUtility.TimestampToNanosecondsConversionRatio;
				// Ticks times the nanoseconds-per-tick ratio gives nanoseconds, and dividing by
				// 1,000,000 gives milliseconds; 2,000,000 ticks at ratio 1/1 is 2.0 ms.
				return ElapsedTicks * ((double)ratio.Numerator / ratio.Denominator) / 1000000.0;
			}
		}

		public bool IsRunning => _isRunning;

		public void Restart() {
			_isRunning = true;
			_startedTicks = ProfilerUnsafeUtility.Timestamp;
			_elapsedTicks = 0;
		}

		public void Reset() {
			_isRunning = false;
			_elapsedTicks = 0;
		}

		/// <summary>
		/// Starts the timer if it is not already running.
		/// </summary>
		public void Start() {
			// Calling Start while running is ignored, so the open interval keeps its first start.
			if (!this._isRunning) {
				this._startedTicks = ProfilerUnsafeUtility.Timestamp;
				this._isRunning = true;
			}
		}

		public void Stop() {
			if (this._isRunning) {
				long timestamp = ProfilerUnsafeUtility.Timestamp;
				this._elapsedTicks += timestamp - this._startedTicks;
				if (this._elapsedTicks < 0L) {
					this._elapsedTicks = 0L;
				}
				this._isRunning = false;
			}
		}
	}
}
