// Stands in for Unity and the scene: creates the WorldBehaviour, places what a scene would, and
// calls FixedUpdate as Unity does, 60 times a second of game time.
using System;
using System.Collections.Generic;

// One unsafe block holds everything, because props, nodes and points are reached through pointers
// into pool memory. Those pointers stay valid because Slabs blocks never move.
unsafe {
    var game = new WorldBehaviour();
    var world = game.world;

    var source = place(world, PropPrototypeId.SourceMulti);
    var maker = place(world, PropPrototypeId.PipeMaker);

    // The same prototype is passed twice, so addNode builds a two-point intermediate node that
    // serves as the pipe.
    var pipePoint = new ConnectionPointPrototype { connectionType = ConnectionPointType.IntermediateConnection };
    var pipe = NodeLogic.addNode(world, new List<ConnectionPointPrototype> { pipePoint, pipePoint });
    // This makes the chain source, pipe, maker. Source point 0 links to pipe end 0, and pipe end 1
    // links to point 0 of the maker's first node.
    NodeLogic.connect(world, world.get(source->getNode(0))->getConnectionPoint(0), world.get(pipe)->getConnectionPoint(0));
    NodeLogic.connect(world, world.get(pipe)->getConnectionPoint(1), world.get(maker->getNode(0))->getConnectionPoint(0));

    // The Components are credited and handed to the maker before any tick runs.
    world.data.inventory.adjustCount(InventoryItemPrototypeId.Component, 20);
    PropLogic.tryInsertInput(world, maker);

    // 10 * 60 ticks is ten seconds of game time. Each FixedUpdate adds one to currentTick, so the
    // run prints 600 ticks.
    for (var i = 0; i < 10 * 60; i++) {
        game.FixedUpdate();
    }

    PropLogic.tryCollectItems(world, maker);

    Console.WriteLine($"PipeMaker supplied: {world.get(maker->getNode(0))->satisfied}");
    Console.WriteLine($"Ticks run: {world.data.currentTick}");
    Console.WriteLine($"Component: {world.data.inventory.getCount(InventoryItemPrototypeId.Component)}");
    Console.WriteLine($"Pipe: {world.data.inventory.getCount(InventoryItemPrototypeId.Pipe)}");

    // prototypeId is set before setupProp is called, as the scene does.
    static Prop* place(World world, PropPrototypeId id) {
        var prop = world.get(world.props.allocate());
        prop->prototypeId = id;
        PropLogic.setupProp(world, prop);
        return prop;
    }
}
