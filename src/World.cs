using System.Collections.Generic;

/// <summary>
/// All simulation state: pools of nodes, connection points and props, plus the world-wide data.
/// </summary>
public unsafe class World {
    public Pool<Node, NodeHandle> nodes = new();
    public Pool<ConnectionPoint, ConnectionPointHandle> connectionPoints = new();
    public Pool<Prop, PropHandle> props = new();
    public WorldData data = new();
    /// <summary>Every link once from each end, rebuilt by NodeLogic after a re-solve.</summary>
    public List<ConnectionPair> directedConnections = new();

    public Node* get(NodeHandle handle) => nodes.get(handle);
    public ConnectionPoint* get(ConnectionPointHandle handle) => connectionPoints.get(handle);
    public Prop* get(PropHandle handle) => props.get(handle);

    public Node* tryGet(NodeHandle handle) => nodes.tryGet(handle);
    public ConnectionPoint* tryGet(ConnectionPointHandle handle) => connectionPoints.tryGet(handle);
    public Prop* tryGet(PropHandle handle) => props.tryGet(handle);

    public void free(NodeHandle handle) => nodes.free(handle);
    public void free(ConnectionPointHandle handle) => connectionPoints.free(handle);
}

public class WorldData {
    /// <summary>Set on any topology or upgrade change; NodeLogic.updateIfNeeded re-solves and clears it.</summary>
    public bool dirty;
    public ulong currentTick;
    public ResearchData researchData;
    public Inventory inventory = new();
}

public struct ResearchData {
    public bool platforms;
    public bool pipes;
    public bool lights;
    public bool machineMoving;
    public bool disintegrationTool;
}

/// <summary>The player's item counts.</summary>
public class Inventory {
    private readonly Dictionary<InventoryItemPrototypeId, int> counts = new();

    public int getCount(InventoryItemPrototypeId id) {
        return counts.GetValueOrDefault(id);
    }

    public void adjustCount(InventoryItemPrototypeId id, int delta) {
        counts[id] = getCount(id) + delta;
    }
}

/// <summary>One link seen from one end.</summary>
public class ConnectionPair {
    public ConnectionPointHandle from;
    public ConnectionPointHandle to;

    public ConnectionPair(World world, ConnectionPointHandle from, ConnectionPointHandle to) {
        this.from = from;
        this.to = to;
    }
}
