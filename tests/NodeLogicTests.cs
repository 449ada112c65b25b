/*
 * Exercises the pipe network through NodeLogic: building and linking nodes, solving which inputs
 * are supplied, filling and draining buckets, rejecting bad point layouts, and stale handles after
 * removal. Each test builds its own World. NodeLogic is called directly, without a WorldBehaviour,
 * so currentTick stays at zero. The point prototypes below are shared by all the tests.
 */
using System;
using Xunit;
using static Build;

public unsafe class NodeLogicTests {
    /// <summary>
    /// Pipe and bucket points carry no fluid, while plain inputs and outputs name theirs.
    /// addNodeRejectsInvalidPoints relies on this split.
    /// </summary>
    private static readonly ConnectionPointPrototype pipePoint = point(ConnectionPointType.IntermediateConnection);
    private static readonly ConnectionPointPrototype sparkOut = point(ConnectionPointType.Output, FluidPrototypeId.Spark);
    private static readonly ConnectionPointPrototype sparkIn = point(ConnectionPointType.Input, FluidPrototypeId.Spark);
    private static readonly ConnectionPointPrototype waterOut = point(ConnectionPointType.Output, FluidPrototypeId.Water);
    private static readonly ConnectionPointPrototype bucketIn = point(ConnectionPointType.BucketInput);
    private static readonly ConnectionPointPrototype bucketOut = point(ConnectionPointType.BucketOutput);

    [Fact]
    public void buildsTheNetwork() {
        var world = new World();
        var pipe = node(world, pipePoint, pipePoint);
        var consumer = node(world, sparkIn);
        var end = world.get(pointOf(world, pipe, 1));
        Assert.Equal(2, world.get(pipe)->connectionPointCount);
        Assert.Equal(pipe, end->owner);
        Assert.Equal(1, end->indexInOwner);
        Assert.True(world.get(pipe)->isIntermediateNode(world));

        // A colour is set on one end before linking to show that connect copies it: the consumer's
        // input reads 3 afterwards.
        end->color = 3;
        link(world, pipe, 1, consumer, 0);
        var input = world.get(pointOf(world, consumer, 0));
        Assert.Equal(pointOf(world, consumer, 0), end->connectedTo);
        Assert.Equal(end->getHandleToSelf(), input->connectedTo);
        Assert.Equal(3, input->color);

        // Disconnecting from one end clears connectedTo on both ends, back to the null handle.
        NodeLogic.disconnect(world, end);
        Assert.Equal(ConnectionPointHandle.Null, input->connectedTo);
        Assert.Equal(ConnectionPointHandle.Null, end->connectedTo);

        var endHandle = pointOf(world, pipe, 1);
        // Removing the pipe frees the node and its points, so tryGet now gives null for both old
        // handles.
        NodeLogic.removeNode(world, pipe);
        Assert.True(world.tryGet(pipe) == null);
        Assert.True(world.tryGet(endHandle) == null);
    }

    [Fact]
    public void solvesSupplyAndDemand() {
        var world = new World();
        var producer = node(world, sparkOut);
        var pipe = node(world, pipePoint, pipePoint);
        var consumer = node(world, sparkIn);
        link(world, producer, 0, pipe, 0);
        link(world, pipe, 1, consumer, 0);

        // A single solve of the dirty world is enough for the producer to reach the consumer
        // through the pipe.
        NodeLogic.updateIfNeeded(world);

        var input = world.get(pointOf(world, consumer, 0));
        Assert.True(input->satisfied);
        Assert.Equal(FluidPrototypeId.Spark, input->currentItemType);
        // The distance is pinned at 3 for a path of producer, two-point pipe and consumer.
        Assert.Equal(3, input->distanceFromProducer);
        Assert.True(world.get(consumer)->satisfied);
        Assert.True(input->consuming);
        Assert.True(world.get(pointOf(world, producer, 0))->consuming);
        Assert.False(world.data.dirty);
        // Two links, each recorded once from each end, give 4 directed pairs.
        Assert.Equal(4, world.directedConnections.Count);
        Assert.Contains(world.directedConnections,
            pair => pair.from == pointOf(world, producer, 0) && pair.to == pointOf(world, pipe, 0));
    }

    [Fact]
    public void bucketsFillThenEmitAndDrain() {
        var world = new World();
        var producer = node(world, sparkOut);
        var bucket = node(world, bucketIn, bucketOut);
        var consumer = node(world, sparkIn);
        link(world, producer, 0, bucket, 0);

        // BUCKET_MAX + 2 updates with a live producer leave the bucket at exactly BUCKET_MAX.
        // Filling stops at the cap, and the last two updates add nothing.
        for (var i = 0; i < NodeLogic.BUCKET_MAX + 2; i++) {
            NodeLogic.updateBuckets(world);
        }

        Assert.Equal(NodeLogic.BUCKET_MAX, world.get(bucket)->bucketAmount);
        Assert.Equal(FluidPrototypeId.Spark, world.get(bucket)->bucketItem);
        // Once the bucket is full, its input and the producer's output both stop consuming.
        Assert.False(world.get(pointOf(world, bucket, 0))->consuming);
        Assert.False(world.get(pointOf(world, producer, 0))->consuming);

        // The consumer is linked to the bucket output and the producer is cut off before the next
        // update. That update then drains one unit into the consumer.
        link(world, bucket, 1, consumer, 0);
        NodeLogic.disconnect(world, pointOf(world, producer, 0));
        NodeLogic.updateBuckets(world);
        Assert.True(world.get(consumer)->satisfied);
        Assert.True(world.get(bucket)->bucketDraining);
        Assert.Equal(NodeLogic.BUCKET_MAX - 1, world.get(bucket)->bucketAmount);

        // BUCKET_MAX more updates, with BUCKET_MAX - 1 units left, empty the bucket. The last
        // update finds nothing, so the consumer ends unsatisfied.
        for (var i = 0; i < NodeLogic.BUCKET_MAX; i++) {
            NodeLogic.updateBuckets(world);
        }

        Assert.Equal(0, world.get(bucket)->bucketAmount);
        Assert.False(world.get(consumer)->satisfied);
    }

    [Fact]
    public void addNodeRejectsInvalidPoints() {
        var world = new World();
        // Each layout must throw exactly Exception. The rejected layouts are: no points, a pipe
        // point mixed with another kind in either order, a bucket input followed by a plain
        // output, a bucket output alone, fluid on pipe or bucket points, and plain points without
        // fluid.
        Assert.Throws<Exception>(() => node(world));
        Assert.Throws<Exception>(() => node(world, pipePoint, sparkIn));
        Assert.Throws<Exception>(() => node(world, sparkIn, pipePoint));
        Assert.Throws<Exception>(() => node(world, bucketIn, sparkOut));
        Assert.Throws<Exception>(() => node(world, bucketOut));
        Assert.Throws<Exception>(() => node(world, point(ConnectionPointType.IntermediateConnection, FluidPrototypeId.Spark)));
        Assert.Throws<Exception>(() => node(world, bucketIn, point(ConnectionPointType.BucketOutput, FluidPrototypeId.Spark)));
        Assert.Throws<Exception>(() => node(world, point(ConnectionPointType.Input)));
        Assert.Throws<Exception>(() => node(world, point(ConnectionPointType.Output)));
    }

    [Fact]
    public void linkedPointsAndStaleHandles() {
        var world = new World();
        var pipe = node(world, pipePoint, pipePoint);
        var consumer = node(world, sparkIn);
        var other = node(world, sparkOut);
        link(world, pipe, 1, consumer, 0);
        // A point that is already linked takes no second link from either side. The consumer's
        // input and pipe end 1 are both in use.
        Assert.Throws<Exception>(() => link(world, other, 0, consumer, 0));
        Assert.Throws<Exception>(() => link(world, pipe, 1, other, 0));

        var pipeEnd = pointOf(world, pipe, 1);
        // Removing a node also unlinks its partners, so the consumer's input goes back to the null
        // handle.
        NodeLogic.removeNode(world, pipe);
        Assert.Equal(ConnectionPointHandle.Null, world.get(pointOf(world, consumer, 0))->connectedTo);

        // The freed slots are reused, yet the old handles stay dead and the new node starts empty.
        var reused = node(world, sparkIn);
        // Pool pops the freed index from its stack, so the new node gets the same index with a
        // higher generation. That generation mismatch is what makes the old handles fail.
        Assert.Equal(pipe.index, reused.index);
        Assert.True(world.tryGet(pipe) == null);
        Assert.True(world.tryGet(pipeEnd) == null);
        Assert.Throws<Exception>(() => world.get(pipe));
        // allocate zeroes the slot first, so the count is 1 and not the pipe's old 2 plus one.
        Assert.Equal(1, world.get(reused)->connectionPointCount);
        Assert.False(world.get(reused)->isIntermediateNode(world));
    }

    [Fact]
    public void fluidsMustMatch() {
        var world = new World();
        var water = node(world, waterOut);
        var consumer = node(world, sparkIn);
        // A Water output feeds a Spark input, so after solving neither the point nor the consumer
        // is satisfied.
        link(world, water, 0, consumer, 0);
        NodeLogic.updateIfNeeded(world);
        Assert.False(world.get(pointOf(world, consumer, 0))->satisfied);
        Assert.False(world.get(consumer)->satisfied);

        // A bucket of Spark that is fed Water starts over, empty, as a Water bucket.
        var spark = node(world, sparkOut);
        var bucket = node(world, bucketIn, bucketOut);
        link(world, spark, 0, bucket, 0);
        // Two updates put 2 units of Spark into the bucket.
        NodeLogic.updateBuckets(world);
        NodeLogic.updateBuckets(world);
        Assert.Equal(2, world.get(bucket)->bucketAmount);

        // Disconnecting the consumer's point frees the Water output as well, so it can be linked
        // to the bucket's input.
        NodeLogic.disconnect(world, pointOf(world, spark, 0));
        NodeLogic.disconnect(world, pointOf(world, consumer, 0));
        link(world, water, 0, bucket, 0);
        // The solve alone, with no updateBuckets call, resets the bucket.
        NodeLogic.updateIfNeeded(world);
        Assert.Equal(0, world.get(bucket)->bucketAmount);
        Assert.Equal(FluidPrototypeId.Water, world.get(bucket)->bucketItem);
        // The emptied bucket stays unsatisfied even though Water now reaches its input.
        Assert.False(world.get(bucket)->satisfied);
    }
}
