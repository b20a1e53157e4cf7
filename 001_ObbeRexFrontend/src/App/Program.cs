/*
 * Starts the desktop app: runs Velopack's startup hook without auto-applying updates and allows
 * only one running instance through a named mutex. It then creates the services, applies the theme
 * and runs the main window, showing any startup exception in a dialog.
 */
using System;
using System.Threading;
using System.Windows;
using Velopack;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.App;
public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        using Mutex instance = new(false, @"Local\ObbeRex.Agent.Windows.Main.v1");
        bool owns_instance;
        try { owns_instance = instance.WaitOne(0); }
        catch (AbandonedMutexException) { owns_instance = true; }
        if (!owns_instance) return;
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        Application application = new() { ShutdownMode = ShutdownMode.OnMainWindowClose };
        try
        {
            using AppServices services = new();
            ProductTheme.Apply(application, services.Preferences.DarkMode);
            application.Run(new MainWindow(services, true));
        }
        catch (Exception error) { ProductDialog.show(application.MainWindow, error.Message, "ObbeRex", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { instance.ReleaseMutex(); }
    }
}
