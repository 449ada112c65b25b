using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Static description of a placeable prop. The node list defines the node indices used by setupProp
/// and getNode.
/// </summary>
public class PropPrototype {
    public PropPrototypeId id;
    public string name;
    public InventoryItemPrototypeId itemId;
    public List<NodePrototype> nodes = new();
    public PropBehaviour prefab;
    public List<UpgradeSlotPrototype> upgradeSlots = new();
}

public class NodePrototype {
    public List<ConnectionPointPrototype> connections = new();
}

public class UpgradeSlotPrototype {
    public InventoryItemPrototypeId itemType;
    public int group;
}
