/*
 * Lists the inventory item kinds and how many of each one pickup gives. The pickup test reads
 * stackMod for HackSpike from this table. Every listed kind gives 1.
 */
using System.Collections.Generic;

public enum InventoryItemPrototypeId {
    None = 0,
    Component = 1,
    Pipe = 2,
    HackSpike = 3,
    OverrideModule = 4,
    PowerCell = 5,
    DisintegratorCharge = 6,
    /// <summary>
    /// LightUnit breaks the run of values at 16. None has no entry in the table, so looking it up
    /// with the indexer throws KeyNotFoundException.
    /// </summary>
    LightUnit = 16
}

public class InventoryItemPrototype {
    /// <summary>How many of the item one pickup gives.</summary>
    public int stackMod;
}

public static class InventoryItemPrototypes {
    public static Dictionary<InventoryItemPrototypeId, InventoryItemPrototype> instance = new() {
        [InventoryItemPrototypeId.Component] = new() { stackMod = 1 },
        [InventoryItemPrototypeId.Pipe] = new() { stackMod = 1 },
        [InventoryItemPrototypeId.HackSpike] = new() { stackMod = 1 },
        [InventoryItemPrototypeId.OverrideModule] = new() { stackMod = 1 },
        [InventoryItemPrototypeId.PowerCell] = new() { stackMod = 1 },
        [InventoryItemPrototypeId.DisintegratorCharge] = new() { stackMod = 1 },
        [InventoryItemPrototypeId.LightUnit] = new() { stackMod = 1 }
    };
}
