// Stand-in for Unity's Unity.Burst.BurstCompileAttribute: a marker; the code runs as plain .NET.
using System;

namespace Unity.Burst
{
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
	public class BurstCompileAttribute : Attribute
	{
		public OptimizeFor OptimizeFor { get; set; }
	}
}
