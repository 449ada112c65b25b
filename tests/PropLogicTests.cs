/*
 * Drives props through PropLogic, mostly inside a WorldBehaviour so that network solving, prop
 * updates and the tick count run in game order. Props come from Build.place, or from
 * Build.powered, which feeds the first node from a SourceMulti. A few tests allocate a bare prop
 * and set its data by hand to reach one behaviour alone. The checks cover crafting time and input
 * stock, source refill, upgrade slots that take and return items, power-bound research, and
 * inventory credit from pickups and disintegration.
 */
using Xunit;
using static Build;

public unsafe class PropLogicTests {
    [Fact]
    public void setupMakesThePrototypesNodes() {
        var world = new World();
        var vat = place(world, PropPrototypeId.BioVat);
        var node = world.get(vat->getNode(0));
        Assert.Equal(vat->getHandleToSelf(), node->owner);
        Assert.Equal(0, node->indexInOwner);
        // BioVat's first node belongs to the prop at index 0 and has three points, with Water
        // fixed on point 1.
        Assert.Equal(3, node->connectionPointCount);
        Assert.Equal(FluidPrototypeId.Water, world.get(node->getConnectionPoint(1))->PointPrototype.staticItemType);
    }

    [Fact]
    public void pipeMakerCraftsCollectsAndChangesRecipe() {
        var game = new WorldBehaviour();
        var world = game.world;
        var maker = powered(world, PropPrototypeId.PipeMaker);
        tick(game, 1);
        world.data.inventory.adjustCount(InventoryItemPrototypeId.Component, 12);
        // From 12 Components the maker takes 10, leaving 2 in the inventory.
        PropLogic.tryInsertInput(world, maker);
        Assert.Equal(10, maker->data.itemMaker.inputCount);
        Assert.Equal(2, world.data.inventory.getCount(InventoryItemPrototypeId.Component));

        // A Pipe takes 3 seconds.
        tick(game, 3 * 60);
        Assert.Equal(0, maker->data.itemMaker.storedCount);
        tick(game, 1);
        Assert.Equal(1, maker->data.itemMaker.storedCount);
        Assert.Equal(9, maker->data.itemMaker.inputCount);

        // The stored pipe is credited before the recipe changes to HackSpike (20 seconds).
        PropLogic.trySetNewRecipeIndex(world, maker, 1);
        Assert.Equal(1, world.data.inventory.getCount(InventoryItemPrototypeId.Pipe));
        Assert.Equal(0, maker->data.itemMaker.storedCount);
        // nextMakeTick is counted from the current tick: 20 * 60 = 1200 ticks later.
        Assert.Equal(world.data.currentTick + 20 * 60, maker->data.itemMaker.nextMakeTick);

        // All 9 remaining Components go back, so the inventory holds 2 + 9 = 11.
        PropLogic.tryCollectInput(world, maker);
        Assert.Equal(0, maker->data.itemMaker.inputCount);
        Assert.Equal(11, world.data.inventory.getCount(InventoryItemPrototypeId.Component));
    }

    [Fact]
    public void pipeMakerCraftsWithExactlyTheRecipesCost() {
        var game = new WorldBehaviour();
        var world = game.world;
        var maker = powered(world, PropPrototypeId.PipeMaker);
        // Two OverrideModules cover slots 0 and 1, one module each.
        world.data.inventory.adjustCount(InventoryItemPrototypeId.OverrideModule, 2);
        PropLogic.trySetUpgradeSlot(world, maker, 0, true);
        PropLogic.trySetUpgradeSlot(world, maker, 1, true);
        // PowerCell costs 10 components and takes 120 seconds, a quarter of that with both upgrades.
        PropLogic.trySetNewRecipeIndex(world, maker, 3);
        world.data.inventory.adjustCount(InventoryItemPrototypeId.Component, 10);
        PropLogic.tryInsertInput(world, maker);

        // A quarter of 120 seconds is 1800 ticks, plus one more so the craft completes. The
        // collect then credits one PowerCell, and all 10 Components have been used.
        tick(game, 30 * 60 + 1);
        PropLogic.tryCollectItems(world, maker);
        Assert.Equal(1, world.data.inventory.getCount(InventoryItemPrototypeId.PowerCell));
        Assert.Equal(0, maker->data.itemMaker.inputCount);
    }

    [Fact]
    public void sourceRefillsAndHandsOutOneItemPerCollect() {
        var game = new WorldBehaviour();
        var world = game.world;
        var source = place(world, PropPrototypeId.CollectableRedSource);
        // The source is set by hand to hold at most 2, refill on a 60-tick period and give
        // Components.
        source->data.refreshable.maxAmount = 2;
        source->data.refreshable.refreshTicks = 60;
        source->data.refreshable.givenItem = (int) InventoryItemPrototypeId.Component;

        // 61 ticks fill the source to 2. The same span after emptying it gives only 1.
        tick(game, 61);
        Assert.Equal(2, source->data.refreshable.storedAmount);
        // Three collects against 2 stored: the third finds nothing, so the inventory gets 2.
        for (var i = 0; i < 3; i++) {
            PropLogic.tryCollectItems(world, source);
        }

        Assert.Equal(2, world.data.inventory.getCount(InventoryItemPrototypeId.Component));
        Assert.Equal(0, source->data.refreshable.storedAmount);

        tick(game, 61);
        Assert.Equal(1, source->data.refreshable.storedAmount);

        // Its upgrade slot stops the refill.
        PropLogic.trySetUpgradeSlot(world, source, 0, true);
        tick(game, 120);
        Assert.Equal(1, source->data.refreshable.storedAmount);
    }

    [Fact]
    public void poweredResearchNodeWithHackSpikeUnlocks() {
        var game = new WorldBehaviour();
        var world = game.world;
        var research = powered(world, PropPrototypeId.ResearchNodeUnlockPlatforms);
        tick(game, 1);
        // Power alone does not unlock the research: the HackSpike in slot 0 is needed too.
        Assert.False(world.data.researchData.platforms);

        world.data.inventory.adjustCount(InventoryItemPrototypeId.HackSpike, 1);
        PropLogic.trySetUpgradeSlot(world, research, 0, true);
        tick(game, 1);
        Assert.True(world.data.researchData.platforms);

        // Cutting input 0 clears the flag on the next tick, so the unlock holds only while the
        // node is both powered and upgraded.
        NodeLogic.disconnect(world, world.get(research->getNode(0))->getConnectionPoint(0));
        tick(game, 1);
        Assert.False(world.data.researchData.platforms);
    }

    [Fact]
    public void upgradeSlotsTradeItemsAndGateOutputs() {
        var world = new World();
        var maker = place(world, PropPrototypeId.PipeMaker);
        world.data.inventory.adjustCount(InventoryItemPrototypeId.OverrideModule, 1);
        // With only one OverrideModule, slot 0 takes it and slot 1 stays empty. Emptying slot 0
        // gives the module back.
        PropLogic.trySetUpgradeSlot(world, maker, 0, true);
        PropLogic.trySetUpgradeSlot(world, maker, 1, true);
        Assert.True(maker->getUpgraded(0));
        Assert.False(maker->getUpgraded(1));
        Assert.Equal(0, world.data.inventory.getCount(InventoryItemPrototypeId.OverrideModule));
        PropLogic.trySetUpgradeSlot(world, maker, 0, false);
        Assert.False(maker->getUpgraded(0));
        Assert.Equal(1, world.data.inventory.getCount(InventoryItemPrototypeId.OverrideModule));

        var source = place(world, PropPrototypeId.CollectableBlueSource);
        // This source's slot toggles on and off as well.
        PropLogic.trySetUpgradeSlot(world, source, 0, true);
        Assert.True(source->getUpgraded(0));
        PropLogic.trySetUpgradeSlot(world, source, 0, false);
        Assert.False(source->getUpgraded(0));

        var multi = place(world, PropPrototypeId.SourceMulti);
        world.data.inventory.adjustCount(InventoryItemPrototypeId.PowerCell, 1);
        // A PowerCell in slot 0 of SourceMulti makes output 1 live alongside output 0. Output 2
        // stays off after the solve.
        PropLogic.trySetUpgradeSlot(world, multi, 0, true);
        NodeLogic.updateIfNeeded(world);
        var node = world.get(multi->getNode(0));
        Assert.True(world.get(node->getConnectionPoint(0))->satisfied);
        Assert.True(world.get(node->getConnectionPoint(1))->satisfied);
        Assert.False(world.get(node->getConnectionPoint(2))->satisfied);
    }

    [Fact]
    public void bioVatAndNanitePressPassSparkWithoutWater() {
        // Both machines get Spark on input 0 but no Water, so they stay unsatisfied yet still pass
        // Spark to point 2. Cutting input 0 turns that output off too.
        foreach (var id in new[] { PropPrototypeId.BioVat, PropPrototypeId.NanitePress }) {
            var world = new World();
            var machine = powered(world, id);
            NodeLogic.updateIfNeeded(world);
            var node = world.get(machine->getNode(0));
            Assert.False(node->satisfied);
            Assert.True(world.get(node->getConnectionPoint(2))->satisfied);

            NodeLogic.disconnect(world, node->getConnectionPoint(0));
            NodeLogic.updateIfNeeded(world);
            Assert.False(world.get(node->getConnectionPoint(2))->satisfied);
        }
    }

    [Fact]
    public void pickingUpACollectableAddsItsStack() {
        var world = new World();
        // A bare prop, with no prototype and no setupProp. Only its collectable data is set.
        var prop = world.get(world.props.allocate());
        prop->data.collectable.givenItem = (int) InventoryItemPrototypeId.HackSpike;
        PropLogic.CollectCollectable(world, prop);
        // The expected count is the table's stackMod, so a change to the table moves this
        // expectation with it.
        Assert.Equal(InventoryItemPrototypes.instance[InventoryItemPrototypeId.HackSpike].stackMod,
            world.data.inventory.getCount(InventoryItemPrototypeId.HackSpike));
    }

    [Fact]
    public void disintegratingJunkCostsItsNeededItem() {
        var world = new World();
        var junk = world.get(world.props.allocate());
        junk->data.junk.neededItem = (int) InventoryItemPrototypeId.DisintegratorCharge;
        junk->data.junk.givenItem = (int) InventoryItemPrototypeId.Component;
        // Without a DisintegratorCharge the call fails and gives nothing. With one, it uses the
        // charge and gives one Component.
        Assert.False(PropLogic.tryDisintegrateJunk(world, junk));
        Assert.Equal(0, world.data.inventory.getCount(InventoryItemPrototypeId.Component));

        world.data.inventory.adjustCount(InventoryItemPrototypeId.DisintegratorCharge, 1);
        Assert.True(PropLogic.tryDisintegrateJunk(world, junk));
        Assert.Equal(0, world.data.inventory.getCount(InventoryItemPrototypeId.DisintegratorCharge));
        Assert.Equal(1, world.data.inventory.getCount(InventoryItemPrototypeId.Component));

        // A placed PlaceableLamp is disintegrated with no DisintegratorCharge left and returns a
        // LightUnit.
        var lamp = place(world, PropPrototypeId.PlaceableLamp);
        Assert.True(PropLogic.tryDisintegrateJunk(world, lamp));
        Assert.Equal(1, world.data.inventory.getCount(InventoryItemPrototypeId.LightUnit));
    }
}
