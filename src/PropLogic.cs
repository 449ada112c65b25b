/*
 * Applies per-prop game rules on top of the node network. setupProp builds a prop's nodes from its
 * prototype and seeds data for its kind. update advances timed production and refills each tick
 * and rebuilds the research unlocks from scratch. outputPointSatisfied is the hook NodeLogic's
 * solver calls to decide whether an Output point produces. The other methods move items between
 * props and world.data.inventory, and only a PipeMaker gets a recipe from tryGetRecipe.
 */
using UnityEngine;

public static class PropLogic {
    /// <summary>
    /// Creates one node per node prototype and links it back to the prop, so node index i matches
    /// prototype.nodes[i] and prop-&gt;getNode(i).
    /// </summary>
    public static unsafe void setupProp(World world, Prop* prop){
        var prototype = PropPrototypes.instance[prop->prototypeId];
        
        for(var i = 0; i < prototype.nodes.Count; i++){
            var nodePrototype = prototype.nodes[i];
            var handle = NodeLogic.addNode(world, nodePrototype.connections);
            // Owner and index are set after addNode returns, because addNode only knows about
            // points, not the prop.
            world.get(handle)->owner = prop->getHandleToSelf();
            world.get(handle)->indexInOwner = i;
            
            prop->addNode(handle);
        }

        // Seeds data for each kind. A source's nextRefreshTick of 0 is not the unarmed value
        // ulong.MaxValue, so update keeps it, and because currentTick >= 0 the first refill
        // happens on the first update.
        switch (prop->prototypeId) {
            case PropPrototypeId.PipeMaker: {
                prop->setUpgraded(0, false);
                prop->setUpgraded(1, false);
                prop->data.itemMaker.maxStored = 100;
                prop->data.itemMaker.inputCount = 0;
                prop->data.itemMaker.maxInput = 10;
                break;
            }
            case PropPrototypeId.PlaceableLamp: {
                prop->data.junk.givenItem = (int)InventoryItemPrototypeId.LightUnit;
                break;
            }
            case PropPrototypeId.CollectableRedSource:
            case PropPrototypeId.CollectableBlueSource:
            case PropPrototypeId.CollectableYellowSource:
            case PropPrototypeId.CollectableGreenSource:
            case PropPrototypeId.CollectableWhiteSource: {
                prop->data.refreshable.nextRefreshTick = 0;
                break;
            }
        }
    }

    public static unsafe void update(World world) {
        // Unlocks are rebuilt each call, so removing or unpowering a research node withdraws its
        // unlock on the next tick.
        world.data.researchData = new ResearchData();
        
        for (int propIndex = 0; propIndex < world.props.slabs.size; propIndex++) {
            var prop = world.props.slabs.get(propIndex);
            if (prop->slabHeader.allocated) {
                switch (prop->prototypeId) {
                    // The make timer is armed only while node 0 is powered, there is room and
                    // enough input; ulong.MaxValue means unarmed. If any condition lapses, the
                    // timer resets and progress is lost. Example with the Pipe recipe and no
                    // upgrades: armed at tick 1000 for 1180. At 1180 one pipe is stored, 1
                    // component is spent, and the timer is rearmed for 1360.
                    case PropPrototypeId.PipeMaker: {
                        if (world.get(prop->getNode(0))->satisfied &&
                            prop->data.itemMaker.storedCount < prop->data.itemMaker.maxStored &&
                            prop->data.itemMaker.inputCount >= getComponentCostToMakeRecipe(prop)) {
                            if (prop->data.itemMaker.nextMakeTick == ulong.MaxValue) {
                                prop->data.itemMaker.nextMakeTick = world.data.currentTick + getTickCountToMakeRecipe(prop);
                            }
                        } else {
                            prop->data.itemMaker.nextMakeTick = ulong.MaxValue;
                        }

                        if (world.data.currentTick < prop->data.itemMaker.nextMakeTick ||
                            prop->data.itemMaker.storedCount >= prop->data.itemMaker.maxStored ||
                            prop->data.itemMaker.inputCount < getComponentCostToMakeRecipe(prop)) {
                            continue;
                        }

                        prop->data.itemMaker.storedCount++;
                        prop->data.itemMaker.inputCount -= getComponentCostToMakeRecipe(prop);
                        prop->data.itemMaker.nextMakeTick = world.data.currentTick + getTickCountToMakeRecipe(prop);
                        break;
                    }
                    case PropPrototypeId.ResearchNodeUnlockPlatforms:
                        // Pipes and lights need only the upgrade slot; platforms, machine moving
                        // and the disintegrator also need node 0 to be powered.
                        world.data.researchData.platforms = prop->getUpgraded(0) && world.get(prop->getNode(0))->satisfied;
                        break;
                    case PropPrototypeId.ResearchNodeUnlockPipes:
                        world.data.researchData.pipes = prop->getUpgraded(0);
                        break;
                    case PropPrototypeId.ResearchNodeUnlockLights:
                        world.data.researchData.lights = prop->getUpgraded(0);
                        break;
                    case PropPrototypeId.ResearchNodeUnlockMachineMoving:
                        world.data.researchData.machineMoving = prop->getUpgraded(0) && world.get(prop->getNode(0))->satisfied;
                        break;
                    case PropPrototypeId.ResearchNodeUnlockDisintegratorTool:
                        world.data.researchData.disintegrationTool = prop->getUpgraded(0) && world.get(prop->getNode(0))->satisfied;
                        break;
                    case PropPrototypeId.CollectableRedSource:
                    case PropPrototypeId.CollectableBlueSource:
                    case PropPrototypeId.CollectableYellowSource:
                    case PropPrototypeId.CollectableGreenSource:
                    // While slot 0 is clear and below maxAmount, one unit is added every
                    // refreshTicks. Setting slot 0 stops refilling.
                    case PropPrototypeId.CollectableWhiteSource: {
                        if (!prop->getUpgraded(0) && prop->data.refreshable.storedAmount < prop->data.refreshable.maxAmount) {
                            if (prop->data.refreshable.nextRefreshTick == ulong.MaxValue) {
                                prop->data.refreshable.nextRefreshTick = world.data.currentTick + prop->data.refreshable.refreshTicks;
                            }
                        } else {
                            prop->data.refreshable.nextRefreshTick = ulong.MaxValue;
                        }

                        if (world.data.currentTick < prop->data.refreshable.nextRefreshTick ||
                            prop->data.refreshable.storedAmount >= prop->data.refreshable.maxAmount) {
                            continue;
                        }

                        prop->data.refreshable.storedAmount++;
                        prop->data.refreshable.nextRefreshTick = world.data.currentTick + prop->data.refreshable.refreshTicks;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Converts at 60 ticks per second, and each set upgrade slot halves the time. Example: 20 s
    /// with both slots set is 5 s, or 300 ticks. The cast truncates, and 0 is returned when there
    /// is no recipe.
    /// </summary>
    private static unsafe ulong getTickCountToMakeRecipe(Prop* prop){
        var recipe = tryGetRecipe(prop);
        if (recipe == null) {
            return 0;
        }

        var seconds = recipe.buildTimeSeconds;
        if (prop->getUpgraded(0)) {
            seconds /= 2f;
        }

        if (prop->getUpgraded(1)) {
            seconds /= 2f;
        }
        
        return (ulong)(60f * seconds);
        
    }
    
    /// <summary>
    /// 999 stands in when there is no recipe. Input is capped at maxInput by tryInsertInput (10 for
    /// a PipeMaker), so that cost is not reached.
    /// </summary>
    private static unsafe int getComponentCostToMakeRecipe(Prop* prop){
        var recipe = tryGetRecipe(prop);
        if (recipe == null) {
            return 999;
        }
        
        return recipe.componentCost;
    }

    /// <summary>
    /// Called by the solver for each unsatisfied Output point. Nodes with no owning prop, such as
    /// pipes and buckets, fall through to the node's own satisfaction.
    /// </summary>
    public static unsafe bool outputPointSatisfied(World world, Node* node, ConnectionPoint* point) {
        var owner = world.tryGet(node->owner);
        switch (owner != null ? owner->prototypeId : PropPrototypeId.None) {
            // The Spark output of these machines depends only on a satisfied Spark input, not on
            // the Water input.
            case PropPrototypeId.BioVat:
            case PropPrototypeId.NanitePress:
                if (point->PointPrototype.staticItemType != FluidPrototypeId.Spark) {
                    break;
                }

                return hasSatisfiedSparkInput(world, node);
            // Output 0 is always live. Output 2, for example, follows upgrade slot 1.
            case PropPrototypeId.SourceMulti: {
                if (point->indexInOwner == 0) {
                    return true;
                }

                return owner->getUpgraded(point->indexInOwner - 1);
            }
        }

        return node->satisfied;
    }

    /// <summary>
    /// Scans the node's points for any satisfied Input whose static type is Spark.
    /// </summary>
    private static unsafe bool hasSatisfiedSparkInput(World world, Node* node) {
        for (int k = 0; k < node->connectionPointCount; k++) {
            var otherHandle = node->getConnectionPoint(k);
            var otherConnection = world.get(otherHandle);
            if (otherConnection->satisfied &&
                otherConnection->PointPrototype.connectionType == ConnectionPointType.Input &&
                otherConnection->PointPrototype.staticItemType == FluidPrototypeId.Spark) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Setting a slot takes one of its item from the inventory, or nothing when the slot item is
    /// None. Clearing a slot returns that item. Nothing happens if the slot is already in the
    /// requested state or the item is not in stock. Dirty is raised because slots can change what
    /// outputs produce.
    /// </summary>
    public static unsafe void trySetUpgradeSlot(World world, Prop* prop, int index, bool upgraded) {
        var upgradeSlotPrototype = PropPrototypes.instance[prop->prototypeId].upgradeSlots[index];
        var requiredType = upgradeSlotPrototype.itemType;

        if (upgraded && !prop->getUpgraded(index)) {
            if (world.data.inventory.getCount(requiredType) > 0 || requiredType == InventoryItemPrototypeId.None) {
                prop->setUpgraded(index, true);
                if (requiredType != InventoryItemPrototypeId.None) {
                    world.data.inventory.adjustCount(requiredType, -1);
                }

                world.data.dirty = true;
            }
        } else if (!upgraded && prop->getUpgraded(index)) {
            prop->setUpgraded(index, false);
            if (requiredType != InventoryItemPrototypeId.None) {
                world.data.inventory.adjustCount(requiredType, 1);
            }

            world.data.dirty = true;
        }
    }

    /// <summary>
    /// Stored items are collected under the old recipe before switching, so they are credited as
    /// the old product. The timer then restarts with the new recipe's duration.
    /// </summary>
    public static unsafe void trySetNewRecipeIndex(World world, Prop* prop, int recipeIndex) {
        tryCollectItems(world, prop);
        prop->data.itemMaker.recipeIndex = recipeIndex;
        if (prop->data.itemMaker.storedCount > 0) {
            tryCollectItems(world, prop);
        }
        prop->data.itemMaker.nextMakeTick = world.data.currentTick + getTickCountToMakeRecipe(prop);
    }

    /// <summary>
    /// Indexed by itemMaker.recipeIndex.
    /// </summary>
    public static class RecipePrototypes {
        public static Recipe[] recipes = new Recipe[] {
            new() {
                product = InventoryItemPrototypeId.Pipe,
                buildTimeSeconds = 3f,
                maxStored = 35,
                componentCost = 1
            },
            new() {
                product = InventoryItemPrototypeId.HackSpike,
                buildTimeSeconds = 20f,
                maxStored = 5,
                componentCost = 3
            },
            new() {
                product = InventoryItemPrototypeId.OverrideModule,
                buildTimeSeconds = 20f,
                maxStored = 5,
                componentCost = 5
            },
            new() {
                product = InventoryItemPrototypeId.PowerCell,
                buildTimeSeconds = 120f,
                maxStored = 1,
                componentCost = 10
            },
            new() {
                product = InventoryItemPrototypeId.DisintegratorCharge,
                buildTimeSeconds = 20f,
                maxStored = 5,
                componentCost = 2
            },
            new() {
                product = InventoryItemPrototypeId.LightUnit,
                buildTimeSeconds = 10f,
                maxStored = 5,
                componentCost = 3
            }
        };
    }

    public class Recipe {
        public InventoryItemPrototypeId product;
        public float buildTimeSeconds;
        public int maxStored;
        public int componentCost;
    }

    /// <summary>
    /// A PipeMaker hands over its whole stock. Any other prop hands over one unit of
    /// refreshable.givenItem per call and unarms its refill timer, which update rearms on the next
    /// tick.
    /// </summary>
    public static unsafe void tryCollectItems(World world, Prop* prop) {
        if (prop->prototypeId == PropPrototypeId.PipeMaker) {
            var recipe = tryGetRecipe(prop);
            if (recipe == null) {
                return;
            }

            world.data.inventory.adjustCount(recipe.product, prop->data.itemMaker.storedCount);
            prop->data.itemMaker.storedCount = 0;
        } else {
            if (prop->data.refreshable.storedAmount == 0) {
                return;
            }
            
            world.data.inventory.adjustCount((InventoryItemPrototypeId)prop->data.refreshable.givenItem, 1);
            prop->data.refreshable.storedAmount--;
            prop->data.refreshable.nextRefreshTick = ulong.MaxValue;
        }
    }

    public static unsafe void tryCollectInput(World world, Prop* prop){
        var recipe = tryGetRecipe(prop);
        if (recipe == null) {
            return;
        }
        
        // Returns all loaded components to the inventory.
        world.data.inventory.adjustCount(InventoryItemPrototypeId.Component, prop->data.itemMaker.inputCount);
        prop->data.itemMaker.inputCount = 0;
    }

    public static unsafe void tryInsertInput(World world, Prop* prop){
        if (tryGetRecipe(prop) == null) {
            return;
        }

        var maxInput = prop->data.itemMaker.maxInput;
        var inStorage = prop->data.itemMaker.inputCount;
        var inInventory = world.data.inventory.getCount(InventoryItemPrototypeId.Component);
        // Fills up to maxInput from stock. Example: max 10, 4 loaded and 3 in the inventory gives
        // min(6, 3), so 3 are inserted.
        var wantToInsert = Mathf.Min(maxInput - inStorage, inInventory);
        
        world.data.inventory.adjustCount(InventoryItemPrototypeId.Component, -wantToInsert);
        prop->data.itemMaker.inputCount += wantToInsert;
    }

    public static unsafe void CollectCollectable(World world, Prop* prop) {
        var produced = (InventoryItemPrototypeId)prop->data.collectable.givenItem;
        // Grants a full stackMod of the given item per collection.
        world.data.inventory.adjustCount(produced, InventoryItemPrototypes.instance[produced].stackMod);
    }

    /// <summary>
    /// A neededItem of 0 means the junk is free to remove; otherwise one neededItem is spent. A
    /// givenItem &gt; 0 grants one of that item. Returns whether the junk was removed.
    /// </summary>
    public static unsafe bool tryDisintegrateJunk(World world, Prop* prop) {
        if (prop->data.junk.neededItem == 0) {
            if (prop->data.junk.givenItem > 0) {
                world.data.inventory.adjustCount((InventoryItemPrototypeId)prop->data.junk.givenItem, 1);
            }

            return true;
        }

        if (world.data.inventory.getCount((InventoryItemPrototypeId)prop->data.junk.neededItem) > 0) {
            world.data.inventory.adjustCount((InventoryItemPrototypeId)prop->data.junk.neededItem, -1);
            if (prop->data.junk.givenItem > 0) {
                world.data.inventory.adjustCount((InventoryItemPrototypeId)prop->data.junk.givenItem, 1);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Only a PipeMaker has a recipe; every other prop gets null, which the callers treat as no
    /// production.
    /// </summary>
    public static unsafe Recipe tryGetRecipe(Prop* prop){
        if (prop->prototypeId == PropPrototypeId.PipeMaker) {
            return RecipePrototypes.recipes[prop->data.itemMaker.recipeIndex];
        }

        return null;
    }
}
