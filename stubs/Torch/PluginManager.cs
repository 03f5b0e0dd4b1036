// Stand-in for Torch's plugin manager: the plugins the host loaded, by their Guid.
using System;
using System.Collections.Generic;
using Torch.API.Plugins;

namespace Torch.Managers;

public sealed class PluginManager
{
    public Dictionary<Guid, ITorchPlugin> Plugins { get; } = [];
}
