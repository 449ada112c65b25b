using UnityEngine;

/// <summary>
/// The game's start: holds the world, and Unity calls FixedUpdate 60 times a second, one world
/// tick each.
/// </summary>
public class WorldBehaviour : MonoBehaviour {
    public World world = new();

    public void FixedUpdate() {
        // updateBuckets re-solves the network first when it is dirty.
        NodeLogic.updateBuckets(world);
        PropLogic.update(world);
        world.data.currentTick++;
    }
}
