/*
 * Adds a by-ref hash to IUnsafeEquals; values that are equal must produce the same hash.
 */
namespace Welremex.Collections.Native;

public interface IUnsafeHashing<T> : IUnsafeEquals<T>
{
	int GetHashCode(ref T key);
}
