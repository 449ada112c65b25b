/*
 * Runs the full FixedUpdate loop on a source, pipe and PipeMaker chain. It checks that crafting
 * advances only while the chain carries power, and that each FixedUpdate adds exactly one tick.
 */
using Xunit;
using static Build;

public unsafe class WorldBehaviourTests {
    [Fact]
    public void makesPipesOnlyWhilePowered() {
        var game = new WorldBehaviour();
        var world = game.world;
        var source = place(world, PropPrototypeId.SourceMulti);
        var maker = place(world, PropPrototypeId.PipeMaker);
        var pipePoint = point(ConnectionPointType.IntermediateConnection);
        var pipe = node(world, pipePoint, pipePoint);
        link(world, source->getNode(0), 0, pipe, 0);
        link(world, pipe, 1, maker->getNode(0), 0);
        world.data.inventory.adjustCount(InventoryItemPrototypeId.Component, 10);
        PropLogic.tryInsertInput(world, maker);

        tick(game, 10 * 60);
        var made = maker->data.itemMaker.storedCount;
        Assert.True(made > 0);

        // Cutting the pipe's far end unpowers the maker, so 600 more ticks leave storedCount
        // unchanged. 1200 ticks in all give currentTick 1200.
        NodeLogic.disconnect(world, pointOf(world, pipe, 1));
        tick(game, 10 * 60);
        Assert.Equal(made, maker->data.itemMaker.storedCount);
        Assert.Equal(20UL * 60, world.data.currentTick);
    }
}
