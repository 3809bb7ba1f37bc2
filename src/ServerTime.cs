/*
 * Keeps the simulated server clock, in milliseconds, that ServerTimeStamp reads. Reset must run
 * before Update does anything: it loads the per-tick cap, sets the clock to zero and marks the
 * clock as running. Update runs at the start of each server update. It turns elapsed real time
 * into simulated time scaled by GoalSimSpeed, stops the clock while players are paused, and
 * broadcasts a ServerTick message only when the pause state or goal speed has changed.
 * SendFullData sends one player the full state plus the per-tick cap.
 */
using Shared.Networking;
using Welremex;
using static ModLoader;

[ModManager]
public static class ServerTime
{
	private static long millisecondsSinceStart;
	private static long lastRealMilliseconds;
	/// <summary>
	/// Holds the fractional simulated milliseconds left over from scaling and adds them to the next
	/// tick, so slow speeds still move the clock forward.
	/// </summary>
	private static double carriedMilliseconds;
	private static int maxMillisecondsPerTick = 100;
	private static bool isRunning;
	private static bool lastSentPaused;
	private static float lastSentGoalSimSpeed = 1f;

	/// <summary>
	/// Volatile reads let other threads see the latest value written by Update.
	/// </summary>
	public static long MillisecondsSinceStart => System.Threading.Volatile.Read(ref millisecondsSinceStart);

	public static double SecondsSinceStart => MillisecondsSinceStart * 0.001;

	public static long LastDelta { get; private set; }

	public static float ReachedSimSpeed { get; private set; }

	public static bool IsPaused { get; private set; }

	public static float? GoalSimSpeedOverride;

	public static float GoalSimSpeed => GoalSimSpeedOverride ?? 1f;

	public static void Reset(ref ServerManager.ServerSettingsData settings)
	{
		maxMillisecondsPerTick = settings.Time.ServerTimeMillisecondsPerTickMax;
		System.Threading.Volatile.Write(ref millisecondsSinceStart, 0L);
		carriedMilliseconds = 0.0;
		LastDelta = 0;
		ReachedSimSpeed = 0f;
		IsPaused = false;
		lastRealMilliseconds = Time.MillisecondsSinceStart;
		isRunning = true;
	}

	[ModCallback(EModCallbackType.OnUpdateStart, "welremex.server.updateservertime", -999999f)]
	[ModDocumentation("Advances the simulated server time that ServerTimeStamp and TimeCycle rest on")]
	private static void Update()
	{
		if (!isRunning)
		{
			return;
		}
		long realNow = Time.MillisecondsSinceStart;
		long realDelta = realNow - lastRealMilliseconds;
		lastRealMilliseconds = realNow;
		IsPaused = Players.GetPauseState();
		if (IsPaused)
		{
			LastDelta = 0;
			ReachedSimSpeed = 0f;
			carriedMilliseconds = 0.0;
		}
		else if (realDelta > 0)
		{
			// Example: at speed 0.1, a real delta of 15 gives goal 1.5, so the tick adds 1 and
			// carries 0.5; the next 15 gives 2.0, adds 2 and carries 0.
			double goal = realDelta * (double)GoalSimSpeed + carriedMilliseconds;
			long delta = (long)goal;
			carriedMilliseconds = goal - delta;
			// A long real gap is capped at maxMillisecondsPerTick and the remainder is dropped, so
			// a stall cannot push the clock far ahead in one step.
			if (delta > maxMillisecondsPerTick)
			{
				delta = maxMillisecondsPerTick;
				carriedMilliseconds = 0.0;
			}
			if (delta < 0)
			{
				delta = 0;
				carriedMilliseconds = 0.0;
			}
			System.Threading.Volatile.Write(ref millisecondsSinceStart, millisecondsSinceStart + delta);
			LastDelta = delta;
			// The speed actually reached, which falls below the goal whenever the cap applies.
			ReachedSimSpeed = (float)delta / realDelta;
		}
		else
		{
			LastDelta = 0;
		}
		// Clients are told only about changes, not sent a message every tick.
		if (IsPaused != lastSentPaused || GoalSimSpeed != lastSentGoalSimSpeed)
		{
			lastSentPaused = IsPaused;
			lastSentGoalSimSpeed = GoalSimSpeed;
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ClientMessageType.ServerTick);
				WriteState(builder);
				Players.SendToAll(builder);
			}
		}
	}

	public static void SendFullData(Players.Player player)
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.ServerTickFull);
			WriteState(builder);
			// Only the full message carries the per-tick cap; the change broadcast leaves it out.
			builder.Write(maxMillisecondsPerTick);
			NetworkWrapper.Send(builder, player);
		}
	}

	/// <summary>
	/// ServerTick and ServerTickFull share this field order.
	/// </summary>
	private static void WriteState(ByteBuilder builder)
	{
		builder.WriteVariable(MillisecondsSinceStart);
		builder.Write(IsPaused);
		builder.Write(GoalSimSpeed);
		builder.Write(ReachedSimSpeed);
	}
}
