// Stand-in for Il2CppInterop's array wrapper, not the real one: a read-only view of managed items.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppArrayBase<T>
{
    private readonly T[] items;

    private Il2CppArrayBase(T[] items)
    {
        this.items = items;
    }

    public int Length => items.Length;

    public T this[int index] => items[index];

    public static implicit operator Il2CppArrayBase<T>(T[] items) => new Il2CppArrayBase<T>(items);
}
