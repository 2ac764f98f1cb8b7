/*
 * Avalonia application object for the launcher. It fixes the light theme and adds the Fluent
 * styles in code, then, once the framework is ready, hands the desktop lifetime and command-line
 * arguments to a LauncherFlow, which takes over from there.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace PEClassic.Launcher
{
    /// <summary>
    /// The Avalonia application shell that hosts the whole launcher flow.
    /// </summary>
    internal sealed class LauncherApp : Application
    {
        private readonly string[] _arguments;
        /// <summary>
        /// Kept in a field so the flow stays referenced for the application's lifetime.
        /// </summary>
        private LauncherFlow _flow;

        public LauncherApp(string[] arguments)
        {
            _arguments = arguments;
        }

        public override void Initialize()
        {
            RequestedThemeVariant = ThemeVariant.Light;
            //
            //  Styles are set up in code, with the Fluent theme, rather than loaded from XAML.
            //
            Styles.Add(new FluentTheme());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            base.OnFrameworkInitializationCompleted();

            // The flow starts only under the classic desktop lifetime; under any other lifetime
            // nothing is begun. It begins once the lifetime's main loop runs, so that a flow that
            // quits at once does not shut the dispatcher down before that loop starts.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                _flow = new LauncherFlow(desktop, _arguments);
                Dispatcher.UIThread.Post(_flow.Begin);
            }
        }
    }
}
