/*
 * Keeps the server's in-game clock as one TimeSpan and derives day, night, sleep and monster flags
 * and the spans to and since sunrise and sunset from it. Initialize loads the stored world time
 * after world selection. Each update then advances the clock by the real milliseconds elapsed
 * times GameTimeScale, and AddTime shifts it directly. Both Update and AddTime end by calling
 * UpdateTimeStatics, so the derived properties follow the clock. The heartbeat methods write the
 * clock ticks and the scale into a HeartBeat message for clients.
 */
using System;
using static Players;
using Welremex;
using Shared;
using Shared.Networking;
using static ModLoader;
using static ServerManager;
using NPC;

[ModManager]
public static class TimeCycle
{
    /// <summary>
    /// Wraps a game-time TimeSpan. The Real conversions multiply by GameTimeScale and
    /// GetRealTimeSpan divides by it, so with a scale of 2, one real hour becomes two game hours.
    /// </summary>
    public struct GameTimeSpan : IEquatable<GameTimeSpan>
    {
        public long SecondsFloored
        {
            get
            {
                // Integer division drops the fraction, so 2.7 seconds gives 2.
                return Value.Ticks / TimeSpan.TicksPerSecond;
            }
        }
        public TimeSpan Value;

        private GameTimeSpan(TimeSpan val)
        {
            Value = val;
        }

        public static bool operator >=(GameTimeSpan a, GameTimeSpan b)
        {
            return a.Value >= b.Value;
        }

        public static bool operator <=(GameTimeSpan a, GameTimeSpan b)
        {
            return a.Value <= b.Value;
        }

        public static bool operator ==(GameTimeSpan a, GameTimeSpan b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(GameTimeSpan a, GameTimeSpan b)
        {
            return a.Value != b.Value;
        }

        public static bool operator <(GameTimeSpan a, GameTimeSpan b)
        {
            return a.Value < b.Value;
        }

        public static bool operator >(GameTimeSpan a, GameTimeSpan b)
        {
            return a.Value > b.Value;
        }

        public GameTimeSpan Add(GameTimeSpan other)
        {
            return new GameTimeSpan(Value + other.Value);
        }

        public static GameTimeSpan FromGameTicks(long ticks)
        {
            return new GameTimeSpan(new TimeSpan(ticks));
        }

        public static GameTimeSpan FromRealTicks(long ticks)
        {
            // The scaled tick count is cast to long, which truncates any fractional tick.
            return new GameTimeSpan(new TimeSpan((long)(ticks * Settings.GameTimeScale)));
        }

        public static GameTimeSpan FromGameSeconds(long seconds)
        {
            return new GameTimeSpan(new TimeSpan(seconds * TimeSpan.TicksPerSecond));
        }

        public static GameTimeSpan FromGameSeconds(float seconds)
        {
            return new GameTimeSpan(TimeSpan.FromSeconds(seconds));
        }

        public static GameTimeSpan FromGameHours(double hours)
        {
            return new GameTimeSpan(TimeSpan.FromHours(hours));
        }

        public static GameTimeSpan FromRealHours(double hours)
        {
            return new GameTimeSpan(TimeSpan.FromHours(hours * Settings.GameTimeScale));
        }

        public static GameTimeSpan FromGameDays(double days)
        {
            return new GameTimeSpan(TimeSpan.FromDays(days));
        }

        public static GameTimeSpan FromGameTimeSpan(TimeSpan timeSpan)
        {
            return new GameTimeSpan(timeSpan);
        }

        public static GameTimeSpan FromRealTimeSpan(TimeSpan timeSpan)
        {
            return new GameTimeSpan(TimeSpan.FromTicks((long)(timeSpan.Ticks * Settings.GameTimeScale)));
        }

        public TimeSpan GetRealTimeSpan()
        {
            return TimeSpan.FromTicks((long)(Value.Ticks / Settings.GameTimeScale));
        }

        /// <summary>
        /// The result is negative when other is later than this span.
        /// </summary>
        public GameTimeSpan TimeSince(GameTimeSpan other)
        {
            return new GameTimeSpan(Value - other.Value);
        }

        /// <summary>
        /// Lerps start time span to end timespan to determine where `t` falls in the interval
        /// </summary>
        public static double InverseLerpClamped(GameTimeSpan a, GameTimeSpan b, GameTimeSpan t)
        {
            // Example: a = 10h, b = 20h and t = 12.5h gives 2.5 / 10 = 0.25. If b is not after a,
            // any t after a returns 1 before the division, so the division never sees zero.
            long tA = a.Value.Ticks;
            long tT = t.Value.Ticks;
            if (tT <= tA) return 0;
            long tB = b.Value.Ticks;
            if (tT >= tB) return 1;
            return (tT - tA) / (double)(tB - tA); ;
        }

        public override bool Equals(object obj)
        {
            if (obj is GameTimeSpan) {
                GameTimeSpan gameSpan = (GameTimeSpan)obj;
                return Equals(gameSpan);
            }
            return false;
        }

        public bool Equals(GameTimeSpan other)
        {
            return Value.Equals(other.Value);
        }

        public override int GetHashCode()
        {
            // Depends only on Value, which keeps it consistent with Equals.
            return -1937169414 + Value.GetHashCode();
        }
    }

    /// <summary>
    /// Filled lazily by the Settings getter on first read.
    /// </summary>
    static ServerSettingsData.TimeSettings _settings;
    /// <summary>
    /// Stamp from the previous Update, used to measure real time elapsed between updates.
    /// </summary>
    static ServerTimeStamp timeStampLast;
    /// <summary>
    /// The game clock itself; every derived property is computed from it.
    /// </summary>
    static GameTimeSpan timeGameSpan;

    public static string FullDate
    {
        get
        {
            // Tick 0 maps to year 1, January 1. For example, 36 game hours formats as "1-1-2
            // 12:00": only hour and minute are zero-padded.
            var date = new DateTime(timeGameSpan.Value.Ticks);
            return string.Format("{0}-{1}-{2} {3:d2}:{4:d2}", date.Year, date.Month, date.Day, date.Hour, date.Minute);
        }
    }

    public static float GameTimeScale
    {
        get { return Settings.GameTimeScale; }
    }
    public static float SunSet
    {
        get { return Settings.DayTimeEnd; }
    }
    public static float SunRise
    {
        get { return Settings.DayTimeStart; }
    }
    public static GameTimeSpan TotalNightLength { get; private set; }
    public static GameTimeSpan TotalDayLength { get; private set; }
    public static GameTimeSpan TotalTime => timeGameSpan;
    public static double TotalHours { get; private set; }
    public static float TimeOfDayHours { get; private set; }
    public static bool IsDay { get; private set; }
    public static bool ShouldSleep { get; private set; }
    public static bool ShouldSpawnMonsters { get; private set; }

    public static GameTimeSpan TimeTillSunRise { get; private set; }
    public static GameTimeSpan TimeTillSunSet { get; private set; }
    public static GameTimeSpan TimeSinceSunSet { get; private set; }
    public static GameTimeSpan TimeSinceSunRise { get; private set; }

    /// <summary>Convenience getter for settings</summary>
    public static ServerSettingsData.TimeSettings Settings
    {
        get
        {
            // Cached after the first read, so the same settings object is reused on every later
            // call.
            if (_settings == null) {
                _settings = ServerManager.ServerSettings.Time;
            }
            return _settings;
        }
    }

    /// <summary>Sends current time A.K.A. heartbeat to player so the client can update itself</summary>
    [ModCallback(ModLoader.EModCallbackType.OnPlayerConnectedEarly, "welremex.server.sendinitialtime")]
    [ModDocumentation("Sends the time and heartbeat to the player early on")]
    public static void SendHeartBeat(Players.Player player)
    {
        SendHeartBeat(player, -1);
    }

    /// <summary>Sends current time A.K.A. heartbeat to player so the client can update itself</summary>
    public static void SendHeartBeat(Players.Player player, double clientTime)
    {
        // Players whose connection is not ready are skipped and get no message.
        if (player.IsConnectionReady) {
            using (ByteBuilder byteBuilder = ByteBuilder.Get()) {
                byteBuilder.Write(ClientMessageType.HeartBeat);
                // Echoes the caller's client time, which is -1 when sent from the connect
                // callback.
                byteBuilder.Write(clientTime);
                byteBuilder.WriteVariable(timeGameSpan.Value.Ticks);
                byteBuilder.WriteVariable(Settings.GameTimeScale);
                byteBuilder.Write(player.HasFlightMode);
                NetworkWrapper.Send(byteBuilder, player);
            }
        }
    }

    /// <summary>
    /// Writes the same fields as SendHeartBeat into a caller-supplied builder, without sending it.
    /// </summary>
    public static void GetHeartBeatNoPlayer(ByteBuilder data, double clientTime)
    {
        data.Write(ClientMessageType.HeartBeat);
        data.Write(clientTime);
        data.WriteVariable(timeGameSpan.Value.Ticks);
        data.WriteVariable(Settings.GameTimeScale);
        // With no player, the flight-mode field is always written as false.
        data.Write(false);
    }

    [ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "welremex.server.loadtimecycle")]
    [ModCallbackDependsOn("load_worldsettings")]
    static void Initialize()
    {
        // Assigning through the static field changes the stored struct in place.
        timeGameSpan.Value = TimeSpan.FromTicks(ServerManager.WorldSettings.Time);

        // Night wraps past midnight. With start 6 and end 20, night is 6 + 24 - 20 = 10 hours and
        // day is 14 hours.
        TotalNightLength = GameTimeSpan.FromGameHours(Settings.DayTimeStart + 24 - Settings.DayTimeEnd);
        TotalDayLength = GameTimeSpan.FromGameHours(Settings.DayTimeEnd - Settings.DayTimeStart);
        UpdateTimeStatics();
    }

    [ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.server.updatetimecycle")]
    [ModDocumentation("Updates TimeCycle")]
    static void Update()
    {
        // The local copy keeps the previous stamp after the field is overwritten below.
        var timeStampLast = TimeCycle.timeStampLast;
        var timeStampNow = ServerTimeStamp.Now;

        var deltaMilliseconds = timeStampNow.Milliseconds - timeStampLast.Milliseconds;
        TimeCycle.timeStampLast = timeStampNow;

        // For example, 50 ms at scale 60 advances game time by 3000 ms.
        var gameDelta = deltaMilliseconds * Settings.GameTimeScale;

        // On the first call the stored stamp is still default, so the delta is skipped and the
        // clock does not jump.
        if (timeStampLast != default(ServerTimeStamp)) //I've seen the timestamp being 0 on first frames, so take that into account
        {
            TimeCycle.timeGameSpan.Value = TimeCycle.timeGameSpan.Value.Add(TimeSpan.FromMilliseconds(gameDelta));
        }
        UpdateTimeStatics();
    }

    public static void AddTime(GameTimeSpan span)
    {
        timeGameSpan.Value = timeGameSpan.Value.Add(span.Value);
        // A negative result is clamped to zero, so time cannot run before the start.
        if (timeGameSpan.Value.Ticks < 0)
            timeGameSpan.Value = new TimeSpan(); // Give 0
        UpdateTimeStatics();
    }

    static void UpdateTimeStatics()
    {
        var settings = Settings; // get this now to avoid extra function calls
        TotalHours = timeGameSpan.Value.TotalHours;
        // For example, TotalHours 50.5 gives a time of day of 2.5.
        TimeOfDayHours = (float)(TotalHours % 24);

        IsDay = TimeOfDayHours >= settings.DayTimeStart && TimeOfDayHours < settings.DayTimeEnd;
        // The sleep window wraps midnight. With SleepTimeStart 22 and SleepTimeEnd 6, it is true
        // before 6 or from 22 on.
        ShouldSleep = TimeOfDayHours < settings.SleepTimeEnd || TimeOfDayHours >= settings.SleepTimeStart;
        // Monsters spawn from sunset until 1:00 the next morning.
        ShouldSpawnMonsters = TimeOfDayHours >= settings.DayTimeEnd || TimeOfDayHours < 1;

        // Adds 24 once the target hour has passed. With sunrise at 6 and time 20, this is 6 - 20 +
        // 24 = 10 hours, and exactly at sunrise it is 0.
        TimeTillSunRise = GameTimeSpan.FromGameHours(settings.DayTimeStart - TimeOfDayHours + (TimeOfDayHours <= settings.DayTimeStart ? 0 : 24));
        TimeTillSunSet = GameTimeSpan.FromGameHours(settings.DayTimeEnd - TimeOfDayHours + (TimeOfDayHours <= settings.DayTimeEnd ? 0 : 24));
        // Adds 24 before the event hour. At time 5 with sunrise at 6, this is 5 - 6 + 24 = 23
        // hours since sunrise.
        TimeSinceSunRise = GameTimeSpan.FromGameHours(TimeOfDayHours - Settings.DayTimeStart + (TimeOfDayHours >= Settings.DayTimeStart ? 0 : 24));
        TimeSinceSunSet = GameTimeSpan.FromGameHours(TimeOfDayHours - Settings.DayTimeEnd + (TimeOfDayHours >= Settings.DayTimeEnd ? 0 : 24));
    }
}
