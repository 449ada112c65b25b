using System.Collections.Generic;

/// <summary>Short ways to lay out a world in tests.</summary>
static unsafe class Build {
    public static ConnectionPointPrototype point(ConnectionPointType type, FluidPrototypeId fluid = FluidPrototypeId.None) {
        return new ConnectionPointPrototype { connectionType = type, staticItemType = fluid };
    }

    public static NodeHandle node(World world, params ConnectionPointPrototype[] points) {
        return NodeLogic.addNode(world, new List<ConnectionPointPrototype>(points));
    }

    public static ConnectionPointHandle pointOf(World world, NodeHandle node, int index) {
        return world.get(node)->getConnectionPoint(index);
    }

    public static void link(World world, NodeHandle a, int aIndex, NodeHandle b, int bIndex) {
        NodeLogic.connect(world, pointOf(world, a, aIndex), pointOf(world, b, bIndex));
    }

    /// <summary>Places a prop as the scene does: allocate, set its prototype, set it up.</summary>
    public static Prop* place(World world, PropPrototypeId id) {
        var prop = world.get(world.props.allocate());
        prop->prototypeId = id;
        PropLogic.setupProp(world, prop);
        return prop;
    }

    /// <summary>Places a SourceMulti whose always-live output 0 feeds input 0 of the prop's first node.</summary>
    public static Prop* powered(World world, PropPrototypeId id) {
        var source = place(world, PropPrototypeId.SourceMulti);
        var prop = place(world, id);
        link(world, source->getNode(0), 0, prop->getNode(0), 0);
        return prop;
    }

    /// <summary>Plays Unity's part: calls FixedUpdate once per tick.</summary>
    public static void tick(WorldBehaviour game, int ticks) {
        for (var i = 0; i < ticks; i++) {
            game.FixedUpdate();
        }
    }
}
