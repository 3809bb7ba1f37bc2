/*
 * Wraps an object ID; GetNew uses an atomic increment, so concurrent callers get distinct IDs
 * starting at 1.
 */
using System.Threading;

namespace MeshedObjects
{
	public struct MeshedObjectID
	{
		static int lastID;

		public int ID;

		public MeshedObjectID(int id)
		{
			ID = id;
		}

		public static MeshedObjectID GetNew()
		{
			return new MeshedObjectID(Interlocked.Increment(ref lastID));
		}
	}
}
