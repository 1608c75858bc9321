using System.Windows;
using ZaltaTor.Main;
using System.Net.Http;

namespace ZaltaTor.Main;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
