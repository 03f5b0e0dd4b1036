// Stand-in for Torch's game session interfaces.
using System;

namespace Torch.API.Session;

public enum TorchSessionState { Loading, Loaded, Unloading, Unloaded }

/// <summary>
/// Unlike Torch's session interface, this one exposes only State.
/// </summary>
public interface ITorchSession
{
    TorchSessionState State { get; }
}

public interface ITorchSessionManager
{
    event Action<ITorchSession, TorchSessionState>? SessionStateChanged;
    ITorchSession? CurrentSession { get; }
}
