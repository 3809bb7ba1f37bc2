using System.Reflection;

namespace BlockTypes
{
	public static partial class BuiltinBlocks
	{
		public static void ReadTypes()
		{
			foreach (FieldInfo typeField in typeof(Types).GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				ItemTypes.ItemType type = null;
				ushort index = 0;
				Helper(ref type, ref index, typeField.Name);
				typeField.SetValue(null, type);
				typeof(Indices).GetField(typeField.Name).SetValue(null, index);
			}
		}
	}
}
