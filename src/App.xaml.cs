using System.Windows;

namespace MagicBrake.Win;

public partial class App : Application
{
}
