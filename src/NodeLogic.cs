/*
 * Keeps a fluid network of nodes and their connection points in the world's slab storage, and
 * works out which points carry which fluid and which are being drawn on. addNode, removeNode,
 * connect and disconnect edit the graph and raise world.data.dirty. updateIfNeeded reruns the
 * solver only while that flag is set: it resets every node and point, sweeps all nodes until a
 * sweep changes nothing, and then rebuilds the directed connection list. updateBuckets runs that
 * solver first and then steps each bucket's level, raising dirty again when a level reaches or
 * leaves empty or full, so the next call solves again.
 */
using System;
using System.Collections.Generic;

public static class NodeLogic {
    /// <summary>
    /// Bucket capacity in level steps. A bucket input stops consuming at this level unless the
    /// bucket is draining, and updateBuckets clamps the level to the range 0..BUCKET_MAX.
    /// </summary>
    public static int BUCKET_MAX = 6;

    /// <summary>
    /// Allocates the node, then one connection point per prototype in list order, and records owner
    /// and index so each point can find its node and its slot in it. The checks run inside the loop
    /// after each point is attached. For example, {Input Spark, Output Spark} passes, and
    /// {Intermediate, Input Water} throws at the second point.
    /// </summary>
    public static NodeHandle addNode(World world, List<ConnectionPointPrototype> connections) {

        // This check runs before anything is allocated, so an empty list leaves world storage
        // untouched.
        if (connections.Count == 0) {
            throw new Exception("empty node is not allowed");
        }

        var nodeHandle = world.nodes.allocate();
        unsafe {
            var node = world.get(nodeHandle);
            for (var i = 0; i < connections.Count; i++) {
                var connectionPrototype = connections[i];
                var connectionHandle = world.connectionPoints.allocate();
                var connection = world.get(connectionHandle);
                connection->PointPrototype = connectionPrototype;
                connection->owner = nodeHandle;
                connection->indexInOwner = i;
                node->addConnectionPoint(connectionHandle);

                // The first point decides the kind of the whole node: either every point is
                // intermediate or none is. Both checks compare against connections[0], so
                // {Intermediate, Input} and {Input, Intermediate} both fail at index 1.
                if (connections[0].connectionType == ConnectionPointType.IntermediateConnection &&
                    connectionPrototype.connectionType != ConnectionPointType.IntermediateConnection) {
                    throw new Exception(
                        "intermediate + non intermediate connections can't be mixed");
                }

                if (connections[0].connectionType != ConnectionPointType.IntermediateConnection &&
                    connectionPrototype.connectionType == ConnectionPointType.IntermediateConnection) {
                    throw new Exception(
                        "intermediate + non intermediate connections can't be mixed");
                }

                // A bucket is exactly two points, one input and one output, in either order. This
                // test depends only on the list, so it fails on the first pass if it fails at all.
                if (connections[0].connectionType == ConnectionPointType.BucketInput) {
                    if(connections.Count != 2 || connections[1].connectionType != ConnectionPointType.BucketOutput){
                        throw new Exception("buckets must have only one bucket input and one bucket output");
                    }
                }

                if (connections[0].connectionType == ConnectionPointType.BucketOutput) {
                    if(connections.Count != 2 || connections[1].connectionType != ConnectionPointType.BucketInput){
                        throw new Exception("buckets must have only one bucket input and one bucket output");
                    }
                }

                // Intermediate points and bucket outputs take their fluid from what reaches them
                // (a bucket output emits node->bucketItem), so they carry no static type. Plain
                // inputs and outputs need one because the solver matches and produces by it.
                if (connectionPrototype.connectionType == ConnectionPointType.IntermediateConnection &&
                    connectionPrototype.staticItemType != FluidPrototypeId.None) {
                    throw new Exception("intermediate connections are not allowed to have static types");
                }

                if (connectionPrototype.connectionType == ConnectionPointType.BucketOutput &&
                    connectionPrototype.staticItemType != FluidPrototypeId.None) {
                    throw new Exception("bucket outputs are not allowed to have static types");
                }

                if (connectionPrototype.connectionType == ConnectionPointType.Input &&
                    connectionPrototype.staticItemType == FluidPrototypeId.None) {
                    throw new Exception("input and output connections must have a static type");
                }

                if (connectionPrototype.connectionType == ConnectionPointType.Output &&
                    connectionPrototype.staticItemType == FluidPrototypeId.None) {
                    throw new Exception("input and output connections must have a static type");
                }
            }
        }

        // Any change to the graph makes the next updateIfNeeded solve again.
        world.data.dirty = true;

        return nodeHandle;
    }

    /// <summary>
    /// Each point is disconnected before it is freed, so its partner's link is cleared as well. The
    /// node is freed last because the loop reads its point list.
    /// </summary>
    public static void removeNode(World world, NodeHandle nodeHandle){
        unsafe {
            var node = world.get(nodeHandle);
            for (var i = 0; i < node->connectionPointCount; i++) {
                var connectionPoint = node->getConnectionPoint(i);
                disconnect(world, connectionPoint);
                world.free(connectionPoint);
            }
        }
        world.free(nodeHandle);
        world.data.dirty = true;
    }

    /// <summary>
    /// Links two free points in both directions. A point counts as taken only when tryGet on its
    /// partner handle yields a point. Both ends then share the larger of the two colors: colors 3
    /// and 5 both become 5.
    /// </summary>
    public static void connect(World world, ConnectionPointHandle aHandle, ConnectionPointHandle bHandle){
        unsafe {
            var a = world.get(aHandle);
            var b = world.get(bHandle);
            if(world.tryGet(a->connectedTo) != null){
                throw new  Exception("a is already connected");
            }
            
            if(world.tryGet(b->connectedTo) != null){
                throw new Exception("b is already connected");
            }

            a->connectedTo = bHandle;
            b->connectedTo = aHandle;
            
            var color = Math.Max(a->color, b->color);
            a->color = color;
            b->color = color;

            world.data.dirty = true;
        }
    }

    /// <summary>
    /// Pointer overload that resolves both points to their handles and defers to the handle
    /// version.
    /// </summary>
    public static unsafe void connect(World world, ConnectionPoint* a, ConnectionPoint* b){
        connect(world, a->getHandleToSelf(), b->getHandleToSelf());
    }

    public static unsafe void disconnect(World world, ConnectionPointHandle a) {
        disconnect(world, world.tryGet(a));
    }

    /// <summary>
    /// Clears both sides of the link. The partner is looked up with tryGet, so a point without one
    /// only has its own handle reset. Dirty is raised even when nothing was connected.
    /// </summary>
    public static unsafe void disconnect(World world, ConnectionPoint* a) {
        var otherConnection = world.tryGet(a->connectedTo);
        if (otherConnection != null) {
            otherConnection->connectedTo = ConnectionPointHandle.Null;
        }

        a->connectedTo = ConnectionPointHandle.Null;
        world.data.dirty = true;
    }

    /// <summary>
    /// Recomputes the whole network from scratch, but only when dirty is set. Inside the sweeps,
    /// flags are only ever set to true, with one exception: a bucket's item change can clear its
    /// node's satisfied flag. That happens at most once per bucket per solve, because bucketFilling
    /// is set at the same moment.
    /// </summary>
    public static void updateIfNeeded(World world) {
        if (!world.data.dirty) {
            return;
        }

        unsafe {
            for (var i = 0; i < world.nodes.slabs.size; i++) {
                var node = world.nodes.slabs.get(i);
                if (node->slabHeader.allocated) {
                    // Only the per-solve flags are reset here. bucketAmount and bucketItem persist
                    // across solves as the bucket's stored contents.
                    node->satisfied = false;
                    node->bucketFilling = false;
                    node->bucketDraining = false;
                    for (var j = 0; j < node->connectionPointCount; j++) {
                        var conHandle = node->getConnectionPoint(j);
                        var connection = world.get(conHandle);

                        connection->currentItemType = FluidPrototypeId.None;
                        // short.MaxValue marks a point that no producer has reached yet.
                        connection->distanceFromProducer = short.MaxValue;
                        connection->satisfied = false;
                        connection->consuming = false;
                    }
                }
            }

            // Each sweep sees the changes made earlier in the same sweep, so node order affects
            // how many sweeps are needed. The loop stops after a full sweep with no change.
            var changed = true;
            while (changed) {
                changed = false;
                for (var i = 0; i < world.nodes.slabs.size; i++) {
                    var node = world.nodes.slabs.get(i);
                    if (node->slabHeader.allocated) {
                        for (var j = 0; j < node->connectionPointCount; j++) {
                            var conHandle = node->getConnectionPoint(j);
                            var connection = world.get(conHandle);

                            // Supply phase: decides whether this point carries fluid, which type,
                            // and its hop count from the nearest producer along the path found.
                            if (!connection->satisfied) {
                                switch (connection->PointPrototype.connectionType) {
                                    // An output produces only when PropLogic.outputPointSatisfied
                                    // allows it. It starts a chain at distance 0.
                                    case ConnectionPointType.Output: {
                                        if (!PropLogic.outputPointSatisfied(world, node, connection)) {
                                            break;
                                        }

                                        connection->currentItemType = connection->PointPrototype.staticItemType;
                                        connection->satisfied = true;
                                        connection->distanceFromProducer = 0;
                                        changed = true;
                                        break;
                                    }
                                    // A bucket output produces the stored item once its node is
                                    // satisfied, which for a bucket means bucketAmount > 0.
                                    case ConnectionPointType.BucketOutput: {
                                        if (!node->satisfied) {
                                            break;
                                        }

                                        connection->currentItemType = node->bucketItem;
                                        connection->satisfied = true;
                                        connection->distanceFromProducer = 0;
                                        changed = true;
                                        break;
                                    }
                                    // An intermediate point first takes the fluid from its
                                    // partner. Failing that, it copies the first satisfied sibling
                                    // in the same node. Each hop adds 1: a pipe linked to an
                                    // output gets 1, its sibling gets 2, and that sibling's
                                    // partner gets 3.
                                    case ConnectionPointType.IntermediateConnection: {
                                        if (world.tryGet(connection->connectedTo) != null &&
                                            world.get(connection->connectedTo)->satisfied) {
                                            connection->currentItemType = world.get(connection->connectedTo)->currentItemType;
                                            connection->satisfied = true;
                                            connection->distanceFromProducer =
                                                (short) (world.get(connection->connectedTo)->distanceFromProducer + 1);
                                            changed = true;
                                        }

                                        if (connection->satisfied) {
                                            break;
                                        }

                                        for (var k = 0; k < node->connectionPointCount; k++) {
                                            var otherConHandle = node->getConnectionPoint(k);
                                            var otherConnection = world.get(otherConHandle);

                                            if (otherConnection->satisfied) {
                                                connection->currentItemType = otherConnection->currentItemType;
                                                connection->satisfied = true;
                                                connection->distanceFromProducer = (short) (otherConnection->distanceFromProducer + 1);
                                                changed = true;
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                    // A bucket input needs a satisfied partner. If the input has a
                                    // static type, the partner's fluid must match it; with no
                                    // static type, any fluid is accepted.
                                    case ConnectionPointType.BucketInput:
                                        if (world.tryGet(connection->connectedTo) == null
                                            || (connection->PointPrototype.staticItemType !=
                                                world.get(connection->connectedTo)->currentItemType &&
                                                connection->PointPrototype.staticItemType != FluidPrototypeId.None)
                                            || !world.get(connection->connectedTo)->satisfied) {
                                            break;
                                        }

                                        connection->currentItemType = world.get(connection->connectedTo)->currentItemType;
                                        connection->satisfied = true;
                                        connection->distanceFromProducer =
                                            (short) (world.get(connection->connectedTo)->distanceFromProducer + 1);
                                        changed = true;
                                        break;
                                    // A plain input is satisfied only when its satisfied partner
                                    // carries exactly the input's static type.
                                    case ConnectionPointType.Input: {
                                        if (world.tryGet(connection->connectedTo) != null &&
                                            world.get(connection->connectedTo)->currentItemType ==
                                            connection->PointPrototype.staticItemType &&
                                            world.get(connection->connectedTo)->satisfied) {
                                            connection->currentItemType = connection->PointPrototype.staticItemType;
                                            connection->satisfied = true;
                                            connection->distanceFromProducer =
                                                (short) (world.get(connection->connectedTo)->distanceFromProducer + 1);
                                            changed = true;
                                        }

                                        break;
                                    }
                                }
                            }

                            // Demand phase: marks points that are being drawn on, spreading
                            // backwards from consumers toward producers.
                            if (!connection->consuming) {
                                switch (connection->PointPrototype.connectionType) {
                                    // An output consumes only when it is supplying and the point
                                    // it feeds is consuming.
                                    case ConnectionPointType.Output:
                                        if (!connection->satisfied || world.tryGet(connection->connectedTo) == null
                                                                   || !world.get(connection->connectedTo)->consuming
                                        ) {
                                            break;
                                        }

                                        connection->consuming = true;
                                        changed = true;
                                        break;
                                    // An input consumes once satisfied, but only when no Output
                                    // point on its node is idle. A node with no outputs therefore
                                    // consumes as soon as fluid arrives, while a producer pulls
                                    // input only while all its outputs are drawn.
                                    case ConnectionPointType.Input: {
                                        if (!connection->satisfied) {
                                            break;
                                        }

                                        var foundIdleOutput = false;

                                        var containingNode = world.tryGet(connection->owner);
                                        for (var connIndex = 0; connIndex < containingNode->connectionPointCount; connIndex++) {
                                            var conHandleOther = containingNode->getConnectionPoint(connIndex);
                                            var otherCon = world.get(conHandleOther);
                                            if (otherCon->PointPrototype.connectionType == ConnectionPointType.Output &&
                                                !otherCon->consuming) {
                                                foundIdleOutput = true;
                                                break;
                                            }
                                        }

                                        if (foundIdleOutput) {
                                            break;
                                        }

                                        connection->consuming = true;
                                        changed = true;
                                        break;
                                    }
                                    // An intermediate point consumes if its partner does, or if
                                    // any point in the same node does, so demand crosses whole
                                    // pipe nodes.
                                    case ConnectionPointType.IntermediateConnection:
                                    {
                                        if (world.tryGet(connection->connectedTo) != null &&
                                            world.get(connection->connectedTo)->consuming) {
                                            connection->consuming = true;
                                            changed = true;
                                        }

                                        if (connection->consuming) {
                                            break;
                                        }

                                        var containingNode = world.tryGet(connection->owner);
                                        for (int k = 0; k < containingNode->connectionPointCount; k++) {
                                            var otherHandle = containingNode->getConnectionPoint(k);
                                            var otherConnection = world.get(otherHandle);
                                            if (otherConnection->consuming) {
                                                connection->consuming = true;
                                                changed = true;
                                                break;
                                            }
                                        }

                                        break;
                                    }
                                    // A bucket input draws whenever supplied, unless the bucket is
                                    // full and not draining. With BUCKET_MAX 6, an amount of 6 and
                                    // no draining means no draw.
                                    case ConnectionPointType.BucketInput:
                                        if (world.tryGet(connection->connectedTo) == null
                                            || !world.get(connection->connectedTo)->satisfied
                                            || (node->bucketAmount >= BUCKET_MAX && !node->bucketDraining)) {
                                            break;
                                        }

                                        connection->consuming = true;
                                        changed = true;
                                        break;
                                    // A bucket output is drawn only when its partner consumes.
                                    case ConnectionPointType.BucketOutput: {
                                        if (world.tryGet(connection->connectedTo) != null &&
                                            world.get(connection->connectedTo)->consuming) {
                                            
                                            connection->consuming = true;
                                            changed = true;
                                        }

                                        break;
                                    }
                                }
                            }
                        }

                        // Fills a bucket from a satisfied input. A different incoming fluid
                        // discards the contents: a bucket holding 4 Water that receives Spark
                        // drops to 0 Spark and becomes unsatisfied until it refills. Draining
                        // follows a consuming output.
                        if (node->isBucket(world)) {
                            for (int connIndex = 0; connIndex < node->connectionPointCount; connIndex++) {
                                var conHandle = node->getConnectionPoint(connIndex);
                                var connection = world.get(conHandle);

                                if (!node->bucketFilling &&
                                    connection->PointPrototype.connectionType == ConnectionPointType.BucketInput &&
                                    connection->satisfied) {
                                    node->bucketFilling = true;
                                    if (node->bucketItem != connection->currentItemType) {
                                        node->bucketItem = connection->currentItemType;
                                        node->bucketAmount = 0;
                                        node->satisfied = false;
                                    }

                                    changed = true;
                                }

                                if (!node->bucketDraining &&
                                    connection->PointPrototype.connectionType == ConnectionPointType.BucketOutput &&
                                    connection->consuming) {
                                    node->bucketDraining = true;
                                    changed = true;
                                }
                            }
                        }

                        // Node satisfaction depends on the node's kind. An intermediate node needs
                        // any satisfied point. A bucket needs a nonzero level. Any other node
                        // needs all its Input points satisfied, so a node with no inputs is
                        // satisfied on the first sweep.
                        if (!node->satisfied) {
                            if (node->isIntermediateNode(world)) {
                                for (int connIndex = 0; connIndex < node->connectionPointCount; connIndex++) {
                                    var conHandle = node->getConnectionPoint(connIndex);
                                    if (world.get(conHandle)->satisfied) {
                                        node->satisfied = true;
                                        changed = true;
                                        break;
                                    }
                                }
                            } else if (node->isBucket(world)) {
                                if (node->bucketAmount > 0) {
                                    node->satisfied = true;
                                    changed = true;
                                }
                            } else {
                                var allSat = true;
                                for (int connIndex = 0; connIndex < node->connectionPointCount; connIndex++) {
                                    var conHandle = node->getConnectionPoint(connIndex);
                                    var connection = world.get(conHandle);
                                    if (connection->PointPrototype.connectionType == ConnectionPointType.Input &&
                                        !connection->satisfied) {
                                        allSat = false;
                                        break;
                                    }
                                }

                                if (allSat) {
                                    node->satisfied = true;
                                    changed = true;
                                }
                            }
                        }
                    }
                }
            }

            // The list is rebuilt after the solve, and dirty is cleared last, so later calls skip
            // work until the graph changes again.
            recalculateDirectedConnectionList(world);
            world.data.dirty = false;
        }
    }

    /// <summary>
    /// Each live link appears once per end, so a connected pair yields two entries, one for each
    /// direction.
    /// </summary>
    public static void recalculateDirectedConnectionList(World world) {
        world.directedConnections.Clear();

        unsafe {
            for (var i = 0; i < world.nodes.slabs.size; i++) {
                var node = world.nodes.slabs.get(i);
                if (node->slabHeader.allocated) {
                    for (var j = 0; j < node->connectionPointCount; j++) {
                        var conHandle = node->getConnectionPoint(j);
                        var connection = world.get(conHandle);
                        if (world.tryGet(connection->connectedTo) != null) {
                            world.directedConnections.Add(new ConnectionPair(world, conHandle, connection->connectedTo));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One tick of bucket levels. It changes by at most one step each way per tick, so filling and
    /// draining together leave the level unchanged. Dirty is raised only when a bucket crosses the
    /// empty or full boundary, because those are the only level changes the solver reads.
    /// </summary>
    public static void updateBuckets(World world) {
        // Solving first makes the filling and draining flags match the current graph before levels
        // move.
        updateIfNeeded(world);
        unsafe {
            for (var i = 0; i < world.nodes.slabs.size; i++) {
                var node = world.nodes.slabs.get(i);
                if (node->slabHeader.allocated && node->isBucket(world)) {
                    bool empty = node->bucketAmount == 0;
                    bool full = node->bucketAmount >= BUCKET_MAX;

                    if (node->bucketFilling) {
                        node->bucketAmount++;
                    }

                    // Draining only lowers the level while the node is satisfied, that is, while
                    // the bucket held fluid at solve time.
                    if (node->bucketDraining && node->satisfied) {
                        node->bucketAmount--;
                    }

                    // Example with BUCKET_MAX 6: at amount 6, filling alone gives 7, which is
                    // clamped back to 6.
                    node->bucketAmount = Math.Clamp(node->bucketAmount, 0, BUCKET_MAX);

                    var nowEmpty = node->bucketAmount == 0;
                    // Example: amount 5 filling without draining becomes 6, full flips from false
                    // to true, and dirty is raised so the bucket input stops consuming on the next
                    // solve.
                    if (empty != nowEmpty || full != node->bucketAmount >= BUCKET_MAX) {
                        world.data.dirty = true;
                    }
                }
            }
        }
    }
}
