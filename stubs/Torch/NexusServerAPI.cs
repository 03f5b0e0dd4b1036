// Stand-in for NexusV3's public API, written from the plugin's calls: the host sets its data, and it
// sends that data as NexusV3 does, on the mod message channel.
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using Sandbox.ModAPI;
using VRage;

namespace NGPlugin.API;

public abstract class NexusAPI
{
    // The host registers the running API; GetSync hands it to other plugins.
    public static NexusAPI? Instance { get; set; }
    public static T? GetSync<T>() where T : NexusAPI => Instance as T;
}

[ProtoContract]
public sealed class NexusServerAPI : NexusAPI
{
    private const long Channel = 20240902;
    [ProtoMember(20)] public List<Server> Servers { get; set; } = [];
    [ProtoMember(30)] public List<Sector> Sectors { get; set; } = [];
    [ProtoMember(50)] public byte CurrentCluster { get; set; }
    // The ids of the servers that are online; the lookup handed out reads it.
    public List<byte> Online { get; set; } = [];

    public void SendUpdatedData()
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, this);
        Func<int, Func<object, object?>> select = kind => kind == 4
            ? id => Online.Contains((byte)id)
            : throw new ArgumentOutOfRangeException(nameof(kind));
        MyAPIGateway.Utilities.SendModMessage(Channel,
            new MyTuple<byte[], Func<int, Func<object, object?>>>(stream.ToArray(), select));
    }

    [ProtoContract]
    public sealed class Server
    {
        // Always written, so that an id of 0 does not read as the plugin's default of 1.
        [ProtoMember(2, IsRequired = true)] public byte Id { get; set; }
        [ProtoMember(3)] public byte ClusterId { get; set; }
    }

    [ProtoContract]
    public sealed class Sector
    {
        [ProtoMember(3)] public byte ServerId { get; set; }
        [ProtoMember(13)] public ushort Id { get; set; }
        [ProtoMember(16)] public bool Hidden { get; set; }
    }
}
