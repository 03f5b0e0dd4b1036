// Stand-in for Torch's session manager: the host sets the state of its one session.
using System;
using Torch.API.Session;

namespace Torch.Session;

public sealed class TorchSessionManager : ITorchSessionManager, ITorchSession
{
    private TorchSessionState state = TorchSessionState.Unloaded;
    public event Action<ITorchSession, TorchSessionState>? SessionStateChanged;
    public ITorchSession? CurrentSession => this;

    public TorchSessionState State
    {
        get => state;
        set { state = value; SessionStateChanged?.Invoke(this, value); }
    }
}
