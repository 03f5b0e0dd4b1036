// Stand-in for the Space Engineers mod API: players, physics and mod messages, as plain data that the host fills.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;

namespace VRage.Game.ModAPI;

public interface IMyPlayer
{
    bool IsBot { get; }
}

public sealed class MyPlayer : IMyPlayer
{
    public bool IsBot { get; set; }
}

public sealed class MyPlayerCollection
{
    public List<MyPlayer> All { get; } = [];

    public void GetPlayers(List<IMyPlayer> players, Func<IMyPlayer, bool> collect) =>
        players.AddRange(All.Where(collect));
}

public sealed class MyPhysics
{
    public float ServerSimulationRatio { get; set; } = 1f;
}

public interface IMyUtilities
{
    void RegisterMessageHandler(long id, Action<object> handler);
    void UnregisterMessageHandler(long id, Action<object> handler);
    void SendModMessage(long id, object message);
    T SerializeFromBinary<T>(byte[] data);
}

/// <summary>Keeps mod message handlers per channel and hands each message to its channel's handlers.</summary>
public sealed class MyUtilities : IMyUtilities
{
    private readonly Dictionary<long, List<Action<object>>> handlers = [];

    public void RegisterMessageHandler(long id, Action<object> handler)
    {
        if (!handlers.TryGetValue(id, out var channel)) handlers[id] = channel = [];
        channel.Add(handler);
    }

    public void UnregisterMessageHandler(long id, Action<object> handler)
    {
        if (handlers.TryGetValue(id, out var channel)) channel.Remove(handler);
    }

    public void SendModMessage(long id, object message)
    {
        // A copy, so that a handler may unregister itself while the message is delivered.
        if (handlers.TryGetValue(id, out var channel))
            foreach (var handler in channel.ToArray()) handler(message);
    }

    public T SerializeFromBinary<T>(byte[] data)
    {
        using var stream = new MemoryStream(data);
        return Serializer.Deserialize<T>(stream);
    }
}
