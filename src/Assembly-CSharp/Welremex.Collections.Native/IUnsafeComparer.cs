/*
 * Comparer that takes both values by ref, so large structs are not copied.
 */
namespace Welremex.Collections.Native;

public interface IUnsafeComparer<T>
{
	int Compare(ref T a, ref T b);
}
