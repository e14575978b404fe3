using System.Windows;

namespace AlleLor.Installer;

public partial class App : Application
{
}
