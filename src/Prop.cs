/*
 * Holds a placed prop's state in one pooled, unmanaged struct: its prototype, rule data, up to
 * MAX_NODES node handles appended in order, and a bitmask of upgraded slots. The pool zeroes every
 * field when it allocates the slot, so a new prop starts with no nodes and no upgrades.
 */
using System.Runtime.CompilerServices;

/// <summary>
/// A placed prop: its prototype, the nodes made for it by PropLogic.setupProp, its upgrade slots
/// and its rule data.
/// </summary>
public struct Prop {
    public const int MAX_NODES = 4;

    public SlabHeader slabHeader;
    public PropPrototypeId prototypeId;
    public PropData data;
    private int nodeCount;
    /// <summary>
    /// Slots past nodeCount keep the default, null handle.
    /// </summary>
    private NodeHandles nodes;
    private int upgradedSlots;

    public void addNode(NodeHandle handle) {
        nodes[nodeCount] = handle;
        nodeCount++;
    }

    public NodeHandle getNode(int index) {
        return nodes[index];
    }

    /// <summary>
    /// Bit index of upgradedSlots marks slot index; with slots 0 and 2 upgraded the mask is 0b101,
    /// so getUpgraded(1) is false.
    /// </summary>
    public bool getUpgraded(int index) {
        return (upgradedSlots & (1 << index)) != 0;
    }

    public void setUpgraded(int index, bool upgraded) {
        if (upgraded) {
            upgradedSlots |= 1 << index;
        } else {
            // Clearing ANDs with every bit but this one: 0b101 with index 2 gives 0b001.
            upgradedSlots &= ~(1 << index);
        }
    }

    public PropHandle getHandleToSelf() {
        return new PropHandle(slabHeader.index, slabHeader.generation);
    }

    [InlineArray(MAX_NODES)]
    private struct NodeHandles {
        private NodeHandle element;
    }
}

/// <summary>Rule data; each prop kind uses its own part. Item fields hold an InventoryItemPrototypeId.</summary>
public struct PropData {
    public ItemMakerData itemMaker;
    public RefreshableData refreshable;
    public CollectableData collectable;
    public JunkData junk;
}

public struct ItemMakerData {
    public int storedCount;
    public int maxStored;
    public int inputCount;
    public int maxInput;
    public int recipeIndex;
    public ulong nextMakeTick;
}

public struct RefreshableData {
    public int storedAmount;
    public int maxAmount;
    public int givenItem;
    public ulong refreshTicks;
    public ulong nextRefreshTick;
}

public struct CollectableData {
    public int givenItem;
}

public struct JunkData {
    public int neededItem;
    public int givenItem;
}
