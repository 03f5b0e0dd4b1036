// Stand-in for Torch's manager lookup: the host adds its managers and plugins find them by type.
using System.Collections.Generic;
using System.Linq;

namespace Torch.API.Managers;

public sealed class ManagerList : List<object>
{
    public T GetManager<T>() => this.OfType<T>().First();
}
