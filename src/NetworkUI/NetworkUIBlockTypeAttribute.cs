/*
 * Marks a class with a one-byte block type identifier; subclasses do not inherit the mark.
 */
using System;

namespace NetworkUI
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class NetworkUIBlockTypeAttribute : Attribute
	{
		public byte BlockType { get; }

		public NetworkUIBlockTypeAttribute(byte blockType)
		{
			BlockType = blockType;
		}
	}
}
