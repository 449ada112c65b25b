/*
 * Holds the static prototype data for props. Each prototype lists its nodes, each made of
 * connection point prototypes, and its upgrade slots, and instance maps each id to one of them.
 * setupProp reads the nodes to build the network, and trySetUpgradeSlot reads the slots by index.
 * Small helpers build the shared point shapes, and every entry here has at most one node.
 */
using System.Collections.Generic;
using UnityEngine;

public class PropPrototype {
    public PropPrototypeId id;
    public string name;
    public InventoryItemPrototypeId itemId;
    /// <summary>
    /// Index i matches the prop's node i, as built by setupProp.
    /// </summary>
    public List<NodePrototype> nodes = new();
    public PropBehaviour prefab;
    /// <summary>
    /// Slot index matches the index used by getUpgraded and setUpgraded.
    /// </summary>
    public List<UpgradeSlotPrototype> upgradeSlots = new();
}

public class NodePrototype {
    public List<ConnectionPointPrototype> connections = new();
}

public class UpgradeSlotPrototype {
    public InventoryItemPrototypeId itemType;
    public int group;
}

public enum PropPrototypeId {
    /// <summary>
    /// None is also what outputPointSatisfied switches on when a node has no owning prop.
    /// </summary>
    None,
    PipeMaker,
    SourceMulti,
    BioVat,
    NanitePress,
    ResearchNodeUnlockPlatforms,
    ResearchNodeUnlockPipes,
    ResearchNodeUnlockLights,
    ResearchNodeUnlockMachineMoving,
    ResearchNodeUnlockDisintegratorTool,
    CollectableRedSource,
    CollectableBlueSource,
    CollectableYellowSource,
    CollectableGreenSource,
    CollectableWhiteSource,
    PlaceableLamp
}

/// <summary>
/// Every placeable prop by id. Pipes and buckets are plain nodes with no prop, so they have no entry.
/// </summary>
public static class PropPrototypes {
    public static Dictionary<PropPrototypeId, PropPrototype> instance = new() {
        // Each upgrade slot halves the recipe time.
        [PropPrototypeId.PipeMaker] = prototype(PropPrototypeId.PipeMaker, "Pipe Maker",
            new[] { sparkInput }, InventoryItemPrototypeId.OverrideModule, InventoryItemPrototypeId.OverrideModule),
        // Output n is live when upgrade slot n-1 is set.
        [PropPrototypeId.SourceMulti] = prototype(PropPrototypeId.SourceMulti, "Multi Source",
            new[] { sparkOutput, sparkOutput, sparkOutput }, InventoryItemPrototypeId.PowerCell, InventoryItemPrototypeId.PowerCell),
        [PropPrototypeId.BioVat] = prototype(PropPrototypeId.BioVat, "Bio Vat",
            new[] { sparkInput, waterInput, sparkOutput }),
        [PropPrototypeId.NanitePress] = prototype(PropPrototypeId.NanitePress, "Nanite Press",
            new[] { sparkInput, waterInput, sparkOutput }),
        [PropPrototypeId.ResearchNodeUnlockPlatforms] = researchNode(PropPrototypeId.ResearchNodeUnlockPlatforms, "Research: Platforms"),
        [PropPrototypeId.ResearchNodeUnlockPipes] = researchNode(PropPrototypeId.ResearchNodeUnlockPipes, "Research: Pipes"),
        [PropPrototypeId.ResearchNodeUnlockLights] = researchNode(PropPrototypeId.ResearchNodeUnlockLights, "Research: Lights"),
        [PropPrototypeId.ResearchNodeUnlockMachineMoving] = researchNode(PropPrototypeId.ResearchNodeUnlockMachineMoving, "Research: Machine Moving"),
        [PropPrototypeId.ResearchNodeUnlockDisintegratorTool] = researchNode(PropPrototypeId.ResearchNodeUnlockDisintegratorTool, "Research: Disintegrator Tool"),
        // A source's only slot takes no item and stops its refill.
        [PropPrototypeId.CollectableRedSource] = prototype(PropPrototypeId.CollectableRedSource, "Red Source", null, InventoryItemPrototypeId.None),
        [PropPrototypeId.CollectableBlueSource] = prototype(PropPrototypeId.CollectableBlueSource, "Blue Source", null, InventoryItemPrototypeId.None),
        [PropPrototypeId.CollectableYellowSource] = prototype(PropPrototypeId.CollectableYellowSource, "Yellow Source", null, InventoryItemPrototypeId.None),
        [PropPrototypeId.CollectableGreenSource] = prototype(PropPrototypeId.CollectableGreenSource, "Green Source", null, InventoryItemPrototypeId.None),
        [PropPrototypeId.CollectableWhiteSource] = prototype(PropPrototypeId.CollectableWhiteSource, "White Source", null, InventoryItemPrototypeId.None),
        [PropPrototypeId.PlaceableLamp] = prototype(PropPrototypeId.PlaceableLamp, "Lamp", null)
    };

    /// <summary>
    /// Each access builds a new point, so the prototypes never share a point instance.
    /// </summary>
    private static ConnectionPointPrototype sparkInput => point(ConnectionPointType.Input, FluidPrototypeId.Spark);
    private static ConnectionPointPrototype waterInput => point(ConnectionPointType.Input, FluidPrototypeId.Water);
    private static ConnectionPointPrototype sparkOutput => point(ConnectionPointType.Output, FluidPrototypeId.Spark);

    private static ConnectionPointPrototype point(ConnectionPointType type, FluidPrototypeId fluid) {
        return new ConnectionPointPrototype { connectionType = type, staticItemType = fluid };
    }

    /// <summary>A research node: powered by Spark, unlocking once its HackSpike slot is set.</summary>
    private static PropPrototype researchNode(PropPrototypeId id, string name) {
        return prototype(id, name, new[] { sparkInput }, InventoryItemPrototypeId.HackSpike);
    }

    /// <summary>A prop with one node of the given points, or none when null, and one upgrade slot per item.</summary>
    private static PropPrototype prototype(PropPrototypeId id, string name, ConnectionPointPrototype[] node,
        params InventoryItemPrototypeId[] slotItems) {
        // new(node) builds a fresh list from the array. With no slot items, a prop gets no upgrade
        // slots, as the Lamp does.
        var prototype = new PropPrototype { id = id, name = name };
        if (node != null) {
            prototype.nodes.Add(new NodePrototype { connections = new(node) });
        }

        foreach (var item in slotItems) {
            prototype.upgradeSlots.Add(new UpgradeSlotPrototype { itemType = item });
        }

        return prototype;
    }
}
