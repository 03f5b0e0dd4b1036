// Stand-in for Torch's property grid; it shows nothing here, since WPF does not run on this machine.
using System.Windows.Controls;

namespace Torch.Views;

public class PropertyGrid : UserControl { }
