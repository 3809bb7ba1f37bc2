/*
 * Scroll list data contract with capacity, append, remove and clear; in-place edits go through the
 * ref from EntryStartEdit and end with EntryFinishEdit.
 */
namespace Welremex.UI;

public interface IScrollRectNoSizer<TData>
{
	void SetCapacity(int newCapacity);

	void Clear();

	int GetEntryCount();

	void RemoveAt(int idx);

	void AppendEntry(TData data);

	ref TData EntryStartEdit(int idx);

	void EntryFinishEdit(int idx);

	void ScrollToTop();
}
