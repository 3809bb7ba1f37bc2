// Stand-in for Unity's UnityEngine.SerializeField: a marker for members the editor saves with a scene.
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
	public sealed class SerializeField : Attribute
	{
	}
}
