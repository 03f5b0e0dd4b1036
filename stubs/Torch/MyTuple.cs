// Stand-in for VRage's tuple, the shape of mod API messages.
namespace VRage;

public struct MyTuple<T1, T2>(T1 item1, T2 item2)
{
    public T1 Item1 = item1;
    public T2 Item2 = item2;
}
