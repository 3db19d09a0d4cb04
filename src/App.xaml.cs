using System.Windows;
namespace TorviRo;
public partial class App : Application
{
}
