/*
 * Fills each public static field of Types with the item type found by name, and the same-named
 * field of Indices with its index. The lookup name comes from the field name after rewriting axis
 * suffixes.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace BlockTypes
{
	public static partial class BuiltinBlocks
	{
		public static void ReadTypes()
		{
			foreach (FieldInfo typeField in typeof(Types).GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				// Turns an axis letter plus p or n before an underscore or the end into + or -, so
				// "lamp_xn" becomes "lamp_x-".
				string name = Regex.Replace(typeField.Name, "([xyz])([pn])(_|$)", match => match.Groups[1].Value + (match.Groups[2].Value == "p" ? "+" : "-") + match.Groups[3].Value);
				ItemTypes.ItemType type = null;
				ushort index = 0;
				Helper(ref type, ref index, name);
				typeField.SetValue(null, type);
				typeof(Indices).GetField(typeField.Name).SetValue(null, index);
			}
		}
	}
}
