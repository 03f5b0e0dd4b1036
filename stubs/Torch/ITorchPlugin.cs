// Stand-in for Torch's plugin interfaces.
using System;
using System.Windows.Controls;

namespace Torch.API.Plugins;

public interface ITorchPlugin : IDisposable
{
    void Init(ITorchBase torch);
    void Update();
}

public interface IWpfPlugin
{
    UserControl GetControl();
}
