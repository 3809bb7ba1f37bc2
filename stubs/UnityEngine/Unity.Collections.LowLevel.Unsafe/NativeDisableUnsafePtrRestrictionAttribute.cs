// Stand-in for Unity's Unity.Collections.LowLevel.Unsafe.NativeDisableUnsafePtrRestrictionAttribute: a marker for pointer fields.
using System;

namespace Unity.Collections.LowLevel.Unsafe
{
	[AttributeUsage(AttributeTargets.Field)]
	public class NativeDisableUnsafePtrRestrictionAttribute : Attribute
	{
	}
}
