/*
 * Starts the Avalonia desktop app with LauncherApp and the command-line arguments. With explicit
 * shutdown mode, closing the window doesn't end the process, so the app must request shutdown
 * itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace PEClassic.Launcher;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) =>
        AppBuilder.Configure(() => new LauncherApp(args))
            .UsePlatformDetect()
            .WithInterFont()
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
}
