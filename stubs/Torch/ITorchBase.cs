// Stand-in for Torch's host interface.
using Torch.API.Managers;

namespace Torch.API;

public interface ITorchBase
{
    ManagerList Managers { get; }
}
