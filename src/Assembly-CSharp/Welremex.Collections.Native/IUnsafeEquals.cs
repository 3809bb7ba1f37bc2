/*
 * Equality check that takes both values by ref instead of by value.
 */
namespace Welremex.Collections.Native;

public interface IUnsafeEquals<T>
{
	bool Equals(ref T a, ref T b);
}
