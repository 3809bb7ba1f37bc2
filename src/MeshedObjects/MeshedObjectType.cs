/*
 * Registers meshed object types under a lock, giving each the next index in registration order.
 * That index is what update messages carry to clients.
 */
using System.Collections.Generic;

namespace MeshedObjects
{
	public class MeshedObjectType
	{
		static readonly List<MeshedObjectType> registered = new List<MeshedObjectType>();

		public readonly ushort Index;
		public readonly MeshedObjectTypeSettings Settings;

		MeshedObjectType(ushort index, MeshedObjectTypeSettings settings)
		{
			Index = index;
			Settings = settings;
		}

		public static MeshedObjectType Register(MeshedObjectTypeSettings settings)
		{
			lock (registered)
			{
				MeshedObjectType type = new MeshedObjectType((ushort)registered.Count, settings);
				registered.Add(type);
				return type;
			}
		}
	}
}
