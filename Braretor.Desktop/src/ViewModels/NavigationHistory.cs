/*
 * Tracks visited items in a list with a cursor. Visit drops entries ahead of the cursor, appends
 * the item unless the last entry matches by the comparer, then points the cursor at the end. Back
 * and Forward only move the cursor.
 */
namespace Braretor.Desktop.ViewModels;

/// <summary>A back/forward navigation stack over any item type.
/// Visiting a new item after going back discards the forward entries.</summary>
public sealed class NavigationHistory<T> where T : class
{
    private readonly List<T> _items = new();
    private readonly Func<T, T, bool> _sameAs;
    private int _index = -1;

    public NavigationHistory(Func<T, T, bool>? sameAs = null)
    {
        _sameAs = sameAs ?? ReferenceEquals;
    }

    public T? Current => _index < 0 || _index >= _items.Count ? null : _items[_index];
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _items.Count - 1;

    public void Visit(T item)
    {
        if (_index < _items.Count - 1)
            _items.RemoveRange(_index + 1, _items.Count - _index - 1);
        // Skips repeats, so visiting A then A again leaves one entry.
        if (_items.Count == 0 || !_sameAs(_items[^1], item))
            _items.Add(item);
        _index = _items.Count - 1;
    }

    public T? Back() => CanGoBack ? _items[--_index] : null;
    public T? Forward() => CanGoForward ? _items[++_index] : null;
}
