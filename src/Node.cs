using System.Runtime.CompilerServices;

public enum ConnectionPointType {
    Input,
    Output,
    IntermediateConnection,
    BucketInput,
    BucketOutput
}

public enum FluidPrototypeId {
    None,
    Spark,
    Water
}

public struct ConnectionPointPrototype {
    public ConnectionPointType connectionType;
    /// <summary>The fluid a plain input takes or a plain output emits; None elsewhere.</summary>
    public FluidPrototypeId staticItemType;
}

/// <summary>
/// A point where a node links to one other point. The flags are the solver's output.
/// </summary>
public struct ConnectionPoint {
    public SlabHeader slabHeader;
    public ConnectionPointPrototype PointPrototype;
    public NodeHandle owner;
    public int indexInOwner;
    public ConnectionPointHandle connectedTo;
    public int color;
    public FluidPrototypeId currentItemType;
    public short distanceFromProducer;
    public bool satisfied;
    public bool consuming;

    public ConnectionPointHandle getHandleToSelf() {
        return new ConnectionPointHandle(slabHeader.index, slabHeader.generation);
    }
}

/// <summary>
/// A machine, pipe or bucket in the network, with up to MAX_CONNECTION_POINTS points.
/// </summary>
public struct Node {
    public const int MAX_CONNECTION_POINTS = 8;

    public SlabHeader slabHeader;
    public int connectionPointCount;
    private ConnectionPointHandles connectionPoints;
    public bool satisfied;
    public bool bucketFilling;
    public bool bucketDraining;
    public int bucketAmount;
    public FluidPrototypeId bucketItem;
    /// <summary>The prop this node belongs to; the null handle for pipes and buckets.</summary>
    public PropHandle owner;
    public int indexInOwner;

    public void addConnectionPoint(ConnectionPointHandle handle) {
        connectionPoints[connectionPointCount] = handle;
        connectionPointCount++;
    }

    public ConnectionPointHandle getConnectionPoint(int index) {
        return connectionPoints[index];
    }

    /// <summary>The first point decides the node's kind (see NodeLogic.addNode).</summary>
    public bool isBucket(World world) {
        var type = firstPointType(world);
        return type == ConnectionPointType.BucketInput || type == ConnectionPointType.BucketOutput;
    }

    public bool isIntermediateNode(World world) {
        return firstPointType(world) == ConnectionPointType.IntermediateConnection;
    }

    /// <summary>addNode rejects an empty list, so every node has a first point.</summary>
    private unsafe ConnectionPointType firstPointType(World world) {
        return world.get(connectionPoints[0])->PointPrototype.connectionType;
    }

    [InlineArray(MAX_CONNECTION_POINTS)]
    private struct ConnectionPointHandles {
        private ConnectionPointHandle element;
    }
}
