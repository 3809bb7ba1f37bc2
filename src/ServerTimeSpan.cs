/// <summary>
/// A length of simulated server time in milliseconds. FromSeconds truncates toward zero, so 0.0015
/// seconds becomes 1 ms. Seconds converts back to a float, IsNonInstant is true only for positive
/// lengths, and ToTimeStamp adds the span to the current server time.
/// </summary>
public struct ServerTimeSpan
{
	public long Milliseconds;

	public ServerTimeSpan(long milliseconds)
	{
		Milliseconds = milliseconds;
	}

	public float Seconds => Milliseconds * 0.001f;

	public bool IsNonInstant => Milliseconds > 0;

	public static ServerTimeSpan FromSeconds(double seconds)
	{
		return new ServerTimeSpan((long)(seconds * 1000.0));
	}

	public static ServerTimeSpan FromRandom(int millisecondsMin, int millisecondsMax)
	{
		return new ServerTimeSpan(Welremex.Random.Next(millisecondsMin, millisecondsMax));
	}

	public ServerTimeSpan Add(long milliseconds)
	{
		return new ServerTimeSpan(Milliseconds + milliseconds);
	}

	public ServerTimeStamp ToTimeStamp()
	{
		return ServerTimeStamp.Now.Add(this);
	}

	public void Reset()
	{
		Milliseconds = 0;
	}
}
