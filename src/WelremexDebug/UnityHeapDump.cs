/*
 * Estimates how much memory each static field of this assembly keeps reachable, and writes the
 * totals, largest first, to statics.txt in a timestamped folder. SizeOfGraph walks each field's
 * object graph with an explicit stack. It adds ShallowSize for each object and uses ValueSize and
 * HoldsReference to size structs and prune branches that cannot hold references. The seen set is
 * shared across all fields, so an object reachable from several statics counts only toward the
 * first field visited. The field, size and reference caches are filled lazily and guarded by
 * locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Welremex;
using Math = System.Math;

namespace WelremexDebug
{
	public static class UnityHeapDump
	{
		private const BindingFlags StaticFields = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		private static readonly Dictionary<Type, FieldInfo[]> FieldsPerType = new Dictionary<Type, FieldInfo[]>();
		private static readonly Dictionary<Type, long> ValueSizes = new Dictionary<Type, long>();
		private static readonly Dictionary<Type, bool> HoldsReferences = new Dictionary<Type, bool>();

		public static void Create()
		{
			string folder = "dump/heap-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "/";
			Directory.CreateDirectory(folder);
			// Reference equality keeps objects with overridden Equals from being merged, and also
			// stops cycles.
			HashSet<object> seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
			List<(string name, long size)> results = new List<(string, long)>();
			Assembly assembly = typeof(UnityHeapDump).Assembly;
			Type[] types;
			try
			{
				types = assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				// Keeps the types that did load, so one bad type does not abort the dump.
				types = e.Types.Where(type => type != null).ToArray();
			}
			foreach (Type type in types)
			{
				// Static fields of open generic types cannot be read, so those types are skipped.
				if (type.ContainsGenericParameters)
				{
					continue;
				}
				foreach (FieldInfo field in type.GetFields(StaticFields))
				{
					// Constants have no storage to read, and pointer and by-ref-like fields cannot
					// be boxed by GetValue.
					if (field.IsLiteral || IsUnreadable(field.FieldType))
					{
						continue;
					}
					try
					{
						long size = SizeOfGraph(field.GetValue(null), field.FieldType, seen);
						results.Add((type.FullName + "." + field.Name, size));
					}
					catch (Exception e)
					{
						// A failing field is still listed, with size 0 and the exception name in
						// its label.
						results.Add((type.FullName + "." + field.Name + " (" + e.GetType().Name + ")", 0L));
					}
				}
			}
			results.Sort((a, b) => b.size.CompareTo(a.size));
			using (StreamWriter writer = new StreamWriter(folder + "statics.txt"))
			{
				writer.WriteLine("Total bytes (estimated): " + results.Sum(result => result.size));
				foreach ((string name, long size) in results)
				{
					writer.WriteLine(size + "\t" + name);
				}
			}
			Log.Write("Wrote heap dump of " + results.Count + " static fields to " + folder);
		}

		private static bool IsUnreadable(Type type)
		{
			return type.IsPointer || type.IsFunctionPointer || type.IsByRefLike;
		}

		private static long SizeOfGraph(object root, Type declaredType, HashSet<object> seen)
		{
			if (root == null)
			{
				return 0L;
			}
			long total = 0L;
			Stack<(object value, bool inline)> stack = new Stack<(object, bool)>();
			// The inline flag marks value types, which are boxed afresh on each read and so are
			// kept out of seen.
			stack.Push((root, declaredType.IsValueType));
			while (stack.Count > 0)
			{
				(object value, bool inline) = stack.Pop();
				if (value == null)
				{
					continue;
				}
				Type type = value.GetType();
				if (inline)
				{
					// Only the root struct's size is added here. Nested struct fields are already
					// counted in their owner's ShallowSize through ValueSize, and this entry is
					// visited only to reach its references.
					if (ReferenceEquals(value, root))
					{
						total += ValueSize(type);
					}
				}
				else
				{
					// An object already counted, by this field or an earlier one, is skipped
					// together with its whole subgraph.
					if (!seen.Add(value))
					{
						continue;
					}
					total += ShallowSize(value, type);
				}
				// These are counted but not descended into, so a delegate's target object is not
				// reached from here.
				if (type.IsPrimitive || type.IsEnum || value is string || value is Pointer || value is Delegate)
				{
					continue;
				}
				if (value is Array array)
				{
					Type elementType = type.GetElementType();
					// Arrays whose element type can hold no references have nothing further to
					// visit; their elements are already counted in the array's size.
					if (IsUnreadable(elementType) || !HoldsReference(elementType))
					{
						continue;
					}
					foreach (object element in array)
					{
						stack.Push((element, elementType.IsValueType));
					}
					continue;
				}
				foreach (FieldInfo field in GetInstanceFields(type))
				{
					if (IsUnreadable(field.FieldType) || !HoldsReference(field.FieldType))
					{
						continue;
					}
					object fieldValue;
					try
					{
						fieldValue = field.GetValue(value);
					}
					catch (Exception)
					{
						continue;
					}
					stack.Push((fieldValue, field.FieldType.IsValueType));
				}
			}
			return total;
		}

		private static long ShallowSize(object value, Type type)
		{
			if (value is string text)
			{
				// Estimate: 22 bytes of overhead plus two per UTF-16 char, so "abc" counts as 28.
				return 22L + 2L * text.Length;
			}
			if (value is Array array)
			{
				Type elementType = type.GetElementType();
				long elementSize = elementType.IsValueType ? ValueSize(elementType) : IntPtr.Size;
				// Example: on a 64-bit runtime, int[10] counts as 32 + 4*10 = 72, and object[10]
				// as 32 + 8*10 = 112.
				return 32L + elementSize * array.LongLength;
			}
			if (type.IsValueType)
			{
				return 2L * IntPtr.Size + ValueSize(type);
			}
			// Two pointer-sized header words plus each field, inherited ones included. On 64-bit,
			// a class with one int and one string field counts as 16 + 4 + 8 = 28.
			long size = 2L * IntPtr.Size;
			foreach (FieldInfo field in GetInstanceFields(type))
			{
				size += field.FieldType.IsValueType ? ValueSize(field.FieldType) : IntPtr.Size;
			}
			return size;
		}

		private static long ValueSize(Type type)
		{
			if (type.IsEnum)
			{
				type = Enum.GetUnderlyingType(type);
			}
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Boolean:
				case TypeCode.Byte:
				case TypeCode.SByte:
					return 1L;
				case TypeCode.Char:
				case TypeCode.Int16:
				case TypeCode.UInt16:
					return 2L;
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Single:
					return 4L;
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Double:
				case TypeCode.DateTime:
					return 8L;
				case TypeCode.Decimal:
					return 16L;
			}
			// Reference types, pointers and native ints all count as one pointer-sized slot.
			if (!type.IsValueType || type.IsPointer || type == typeof(IntPtr) || type == typeof(UIntPtr))
			{
				return IntPtr.Size;
			}
			lock (ValueSizes)
			{
				if (ValueSizes.TryGetValue(type, out long cached))
				{
					return cached;
				}
			}
			long size = 0L;
			foreach (FieldInfo field in GetInstanceFields(type))
			{
				// A field of the struct's own type counts as a pointer, which stops direct
				// self-recursion.
				size += field.FieldType.IsValueType && field.FieldType != type ? ValueSize(field.FieldType) : IntPtr.Size;
			}
			// An empty struct still takes at least one byte.
			size = Math.Max(size, 1L);
			lock (ValueSizes)
			{
				ValueSizes[type] = size;
			}
			return size;
		}

		private static bool HoldsReference(Type type)
		{
			if (!type.IsValueType)
			{
				return true;
			}
			if (type.IsPrimitive || type.IsEnum || type.IsPointer)
			{
				return false;
			}
			lock (HoldsReferences)
			{
				if (HoldsReferences.TryGetValue(type, out bool cached))
				{
					return cached;
				}
				// A provisional false is stored before recursing, so reaching the same type again
				// while computing returns instead of looping.
				HoldsReferences[type] = false;
			}
			bool holds = GetInstanceFields(type).Any(field => !IsUnreadable(field.FieldType) && HoldsReference(field.FieldType));
			lock (HoldsReferences)
			{
				HoldsReferences[type] = holds;
			}
			return holds;
		}

		private static FieldInfo[] GetInstanceFields(Type type)
		{
			lock (FieldsPerType)
			{
				if (FieldsPerType.TryGetValue(type, out FieldInfo[] cached))
				{
					return cached;
				}
			}
			List<FieldInfo> fields = new List<FieldInfo>();
			// DeclaredOnly omits inherited fields, so each base type is walked, private fields
			// included.
			for (Type current = type; current != null; current = current.BaseType)
			{
				fields.AddRange(current.GetFields(InstanceFields));
			}
			FieldInfo[] result = fields.ToArray();
			lock (FieldsPerType)
			{
				FieldsPerType[type] = result;
			}
			return result;
		}
	}
}
