// Stand-in for WPF's UserControl, so that the plugin's types load on .NET 10; it draws nothing.
namespace System.Windows.Controls;

public class UserControl { }
