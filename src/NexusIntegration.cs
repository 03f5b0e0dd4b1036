/*
 * Tracks sector availability reported by the Nexus plugin through the game's mod message channel.
 * Attach registers Receive on the current utilities instance. RequestTopology uses reflection to
 * ask the plugin to push its data, and Receive stores the deserialized topology together with an
 * online-lookup delegate. Capture turns that pair into a Cluster through NexusTopology.Count, or
 * returns a Cluster with null counts when either piece is missing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NLog;
using ProtoBuf;
using Sandbox.ModAPI;
using VRage;
using VRage.Game.ModAPI;

namespace GarroTia.ServerList.Torch;

/// <summary>Reads NexusV3's public mod API. Missing Nexus is normal; malformed messages are ignored.</summary>
public sealed class NexusIntegration : IDisposable
{
    /// <summary>
    /// Attach registers and Dispose unregisters on this same value, so the two must stay equal.
    /// </summary>
    private const long Channel = 20240902;
    private IMyUtilities? utilities;
    private NexusTopology? topology;
    private Func<object, object?>? isServerOnline;
    /// <summary>
    /// True only after Receive has stored both pieces; Dispose or a failed message makes it false
    /// again.
    /// </summary>
    public bool Connected => topology is not null && isServerOnline is not null;

    public void Attach()
    {
        // Registering the same utilities instance again is skipped, so calling this every tick is
        // cheap; a different instance first drops the old handler through Dispose.
        if (MyAPIGateway.Utilities is null || utilities == MyAPIGateway.Utilities)
            return;
        Dispose();
        utilities = MyAPIGateway.Utilities;
        utilities.RegisterMessageHandler(Channel, Receive);
    }

    /// <summary>Requests NexusV3's public credentials; they are sent only to the owner who requested them.</summary>
    public void RequestTopology()
    {
        if (Connected || utilities is null)
            return;
        // Each step below tolerates a missing type, GetSync method or SendUpdatedData by doing
        // nothing. Nothing is returned here; Connected only turns true once Receive stores a
        // reply.
        var api = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType("NGPlugin.API.NexusServerAPI"))
            .FirstOrDefault(type => type is not null);
        var generic = api?.BaseType?.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .FirstOrDefault(method => method.Name == "GetSync" && method.IsGenericMethodDefinition && method.GetParameters().Length == 0);
        var sync = generic?.MakeGenericMethod(api!).Invoke(null, null);
        if (sync is not null)
            api!.GetMethod("SendUpdatedData")?.Invoke(sync, null);
    }

    private void Receive(object message)
    {
        if (message is not MyTuple<byte[], Func<int, Func<object, object?>>> payload)
            return;
        try
        {
            var nextTopology = utilities!.SerializeFromBinary<NexusTopology>(payload.Item1);
            var nextLookup = payload.Item2(4);
            // Both values must be present before either field is replaced, so a partial message
            // keeps the previous pair.
            if (nextTopology is null || nextLookup is null)
                return;
            topology = nextTopology;
            isServerOnline = nextLookup;
        }
        // Nexus data is optional and may come from an unrelated API version.
        catch (Exception exception)
        {
            topology = null;
            isServerOnline = null;
            LogManager.GetCurrentClassLogger().Warn("Nexus API data unavailable ({0}).", exception.GetType().Name);
        }
    }

    public Cluster Capture() => Connected
        ? NexusTopology.Count(topology!, id => (bool)isServerOnline!(id)!)
        : new Cluster("Nexus", null, null);

    /// <summary>Stops using Nexus data after a plugin or API-version change.</summary>
    public void Dispose()
    {
        utilities?.UnregisterMessageHandler(Channel, Receive);
        utilities = null;
        topology = null;
        isServerOnline = null;
    }
}

/// <summary>Matches NexusV3's public ProtoContract API response shape.</summary>
[ProtoContract]
public sealed class NexusTopology
{
    [ProtoMember(20)] public List<NexusServer> Servers { get; set; } = [];
    [ProtoMember(30)] public List<NexusSector> Sectors { get; set; } = [];
    [ProtoMember(50)] public byte CurrentCluster { get; set; }

    /// <summary>
    /// Counts visible sectors hosted on servers of the current cluster, keeping the first sector
    /// per sector Id and asking online once per distinct server. Example: servers 1 and 2 are in
    /// the cluster, with sector A on 1, A again on 2 and B on 2, and server 2 is offline; A on 1
    /// and B on 2 remain, giving 1 online of 2.
    /// </summary>
    public static Cluster Count(NexusTopology topology, Func<byte, bool> online)
    {
        var servers = topology.Servers.Where(server => server.ClusterId == topology.CurrentCluster)
            .Select(server => server.Id).ToHashSet();
        var sectors = topology.Sectors.Where(sector => !sector.Hidden && servers.Contains(sector.ServerId))
            .GroupBy(sector => sector.Id).Select(group => group.First()).ToArray();
        var states = sectors.Select(sector => sector.ServerId).Distinct()
            .ToDictionary(id => id, online);
        return new Cluster("Nexus", sectors.Count(sector => states[sector.ServerId]), sectors.Length);
    }
}

[ProtoContract]
public sealed class NexusServer
{
    /// <summary>
    /// With protobuf-net, a value equal to DefaultValue is not written, so the initializer must
    /// also be 1 for an omitted field to read back as 1.
    /// </summary>
    [ProtoMember(2), DefaultValue((byte)1)] public byte Id { get; set; } = 1;
    [ProtoMember(3)] public byte ClusterId { get; set; }
}

[ProtoContract]
public sealed class NexusSector
{
    [ProtoMember(3)] public byte ServerId { get; set; }
    [ProtoMember(13)] public ushort Id { get; set; }
    [ProtoMember(16)] public bool Hidden { get; set; }
}
