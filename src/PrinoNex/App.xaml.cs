using System.Windows;

namespace PrinoNex;

public partial class App : Application
{
}
