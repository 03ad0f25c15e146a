// Stand-in for the Godot engine: Godot.Collections.Array and Array<T> (plain lists).
using System.Collections;

namespace Godot.Collections;

public sealed class Array : IEnumerable<Variant>
{
    private readonly List<Variant> items = new();

    /// <summary>
    /// Constructors, Count and Add are internal here, but public in Godot's collection arrays.
    /// </summary>
    internal Array() { }

    internal Array(IEnumerable<Variant> items) => this.items.AddRange(items);

    public Variant this[int index] => items[index];

    internal int Count => items.Count;

    internal void Add(Variant item) => items.Add(item);

    public IEnumerator<Variant> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<T> : IEnumerable<T>
{
    private readonly List<T> items = new();

    internal Array() { }

    internal Array(IEnumerable<T> items) => this.items.AddRange(items);

    internal int Count => items.Count;

    internal T this[int index] => items[index];

    internal void Add(T item) => items.Add(item);

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
