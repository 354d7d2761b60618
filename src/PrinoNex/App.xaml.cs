using System.Windows;
using PrinoNex.Services;

namespace PrinoNex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Every window takes the colour layer as it loads, so it holds after a restart and in dialogs.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => ModernUiThemeService.Apply((Window)sender, ModernUiThemeService.IsModernLayout())));
    }
}
