/*
 * Checks three rules. Wire.Speed drops non-finite and negative values and caps large ones at 1.
 * NexusTopology.Count counts the visible sectors of the current cluster. NexusIntegration reports
 * unknown counts until Nexus answers.
 */
using GarroTia.ServerList.Torch;
using NGPlugin.API;
using Sandbox.ModAPI;
using Xunit;

namespace GarroTia.ServerList.Tests;

public class RuleTests
{
    [Fact]
    public void SpeedIsDroppedOrClamped()
    {
        Assert.Null(Wire.Speed(float.NaN));
        Assert.Null(Wire.Speed(float.PositiveInfinity));
        Assert.Null(Wire.Speed(-0.5f));
        Assert.Equal(1f, Wire.Speed(2.5f));
        Assert.Equal(0.75f, Wire.Speed(0.75f));
    }

    [Fact]
    public void ClusterCountsVisibleSectorsOfTheCurrentClusterOnce()
    {
        // Sector 20 belongs to cluster 2 and sector 12 is hidden, so only sectors 10 and 11 count,
        // and sector 10 counts once even though it is listed twice.
        var topology = new NexusTopology
        {
            CurrentCluster = 1,
            Servers = [new() { Id = 1, ClusterId = 1 }, new() { Id = 2, ClusterId = 1 }, new() { Id = 3, ClusterId = 2 }],
            Sectors =
            [
                new() { Id = 10, ServerId = 1 }, new() { Id = 11, ServerId = 2 },
                new() { Id = 12, ServerId = 2, Hidden = true }, new() { Id = 10, ServerId = 2 }, new() { Id = 20, ServerId = 3 },
            ],
        };
        // Of the two sectors, only sector 10 sits on a server the predicate accepts (server 1),
        // which gives 1 of 2.
        Assert.Equal(new Cluster("Nexus", 1, 2), NexusTopology.Count(topology, id => id is 1 or 3));
    }

    [Fact]
    public void NexusCountsAreUnknownUntilItAnswersAndOtherMessagesAreIgnored()
    {
        using var nexus = new NexusIntegration();
        nexus.Attach();
        Assert.Equal(new Cluster("Nexus", null, null), nexus.Capture());
        NexusAPI.Instance = new NexusServerAPI
        {
            CurrentCluster = 1, Servers = [new() { Id = 1, ClusterId = 1 }],
            Sectors = [new() { Id = 5, ServerId = 1 }, new() { Id = 6, ServerId = 1 }], Online = [1],
        };
        nexus.RequestTopology();
        // A plain string mod message must leave the captured counts alone; only the topology
        // answer sets them to 2 of 2.
        MyAPIGateway.Utilities.SendModMessage(20240902, "a message of another shape");
        Assert.Equal(new Cluster("Nexus", 2, 2), nexus.Capture());
    }
}
