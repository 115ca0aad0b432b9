using System.Windows;

namespace SiegeChecker;

public partial class App : Application
{
}
