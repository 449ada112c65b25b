using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// The first field of every pooled struct (Node, ConnectionPoint, Prop), so a pool can read it
/// through a pointer to the item.
/// </summary>
public struct SlabHeader {
    public bool allocated;
    public int index;
    /// <summary>Counts the allocations of this slot, starting at 1; 0 is the null handle's.</summary>
    public int generation;
}

/// <summary>
/// Names a pool slot and the generation it was allocated in; default is the null handle.
/// </summary>
public interface IHandle<TSelf> {
    int index { get; }
    int generation { get; }
    static abstract TSelf make(int index, int generation);
}

public readonly record struct NodeHandle(int index, int generation) : IHandle<NodeHandle> {
    public static NodeHandle make(int index, int generation) => new(index, generation);
}

public readonly record struct ConnectionPointHandle(int index, int generation) : IHandle<ConnectionPointHandle> {
    public static readonly ConnectionPointHandle Null = default;
    public static ConnectionPointHandle make(int index, int generation) => new(index, generation);
}

public readonly record struct PropHandle(int index, int generation) : IHandle<PropHandle> {
    public static PropHandle make(int index, int generation) => new(index, generation);
}

/// <summary>
/// Every slot ever made, in fixed-size blocks of unmanaged memory that never move, so a pointer
/// to an item stays valid while other items are allocated. Blocks are never freed: the world lives as
/// long as the game, and a pointer handed out must not outlive its block.
/// </summary>
public unsafe class Slabs<T> where T : unmanaged {
    private const int BLOCK_SIZE = 256;
    private readonly List<nint> blocks = new();
    public int size;

    public T* get(int index) {
        return (T*) blocks[index / BLOCK_SIZE] + index % BLOCK_SIZE;
    }

    public int add() {
        if (size % BLOCK_SIZE == 0) {
            blocks.Add((nint) NativeMemory.AllocZeroed((nuint) (BLOCK_SIZE * sizeof(T))));
        }

        return size++;
    }
}

/// <summary>
/// Hands out zeroed items of T, whose first field must be a SlabHeader, reusing freed slots.
/// </summary>
public unsafe class Pool<T, THandle> where T : unmanaged where THandle : IHandle<THandle> {
    public Slabs<T> slabs = new();
    private readonly Stack<int> freeSlots = new();

    public THandle allocate() {
        var index = freeSlots.Count > 0 ? freeSlots.Pop() : slabs.add();
        var item = slabs.get(index);
        var generation = ((SlabHeader*) item)->generation + 1;
        *item = default;
        *(SlabHeader*) item = new SlabHeader { allocated = true, index = index, generation = generation };
        return THandle.make(index, generation);
    }

    /// <summary>Null for the null handle and for a slot freed or reused since.</summary>
    public T* tryGet(THandle handle) {
        if (handle.generation == 0 || handle.index >= slabs.size) {
            return null;
        }

        var item = slabs.get(handle.index);
        var header = (SlabHeader*) item;
        return header->allocated && header->generation == handle.generation ? item : null;
    }

    public T* get(THandle handle) {
        var item = tryGet(handle);
        if (item == null) {
            throw new System.Exception("handle refers to no live item");
        }

        return item;
    }

    public void free(THandle handle) {
        var item = tryGet(handle);
        if (item == null) {
            return;
        }

        ((SlabHeader*) item)->allocated = false;
        freeSlots.Push(handle.index);
    }
}
