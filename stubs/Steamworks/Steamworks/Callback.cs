// Stand-in for Steamworks.NET's Callback<T>: keeps the function for a Steam callback, which never fires here (no Steam).
using System;

namespace Steamworks
{
	public sealed class Callback<T> : IDisposable where T : struct
	{
		public delegate void DispatchDelegate(T param);

		private DispatchDelegate m_Func;

		public Callback(DispatchDelegate func, bool bGameServer = false)
		{
			m_Func = func;
		}

		public static Callback<T> CreateGameServer(DispatchDelegate func)
		{
			return new Callback<T>(func, true);
		}

		public void Dispose()
		{
			m_Func = null;
		}
	}
}
