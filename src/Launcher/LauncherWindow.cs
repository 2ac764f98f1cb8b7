/*
 * Builds a fixed-width window in code. It shows a logo and version, a message with optional
 * detail, and a progress bar. Below them is a row with a website button and changeable choice
 * buttons. The caller drives it with Say for status and Ask for a choice. Ask's task gives the
 * clicked button's index, or -1 when a later Ask replaces it or the window closes. MayClose lets
 * the caller block closing during work, and closing always reports back through the abandoned
 * callback.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PEClassic.Launcher;

/// <summary>Classic launcher shell: Windows grey surface, dark blue progress and bare buttons.</summary>
internal sealed class LauncherWindow : Window
{
    private static readonly Color Surface = Color.FromRgb(192, 192, 192);
    private static readonly Color TextColour = Color.FromRgb(34, 34, 34);
    private static readonly Color ProgressFill = Color.FromRgb(0, 0, 128);

    private readonly TextBlock _version;
    private readonly TextBlock _message;
    private readonly TextBlock _detail;
    private readonly ProgressBar _progress;
    private readonly Button _website;
    private readonly StackPanel _buttons;
    private readonly Action _abandoned;
    private readonly Action _openWebsite;
    private readonly Bitmap? _logo;
    /// <summary>
    /// Result of the latest Ask. Only one is live at a time, and a replaced one is completed with
    /// -1 rather than left pending.
    /// </summary>
    private TaskCompletionSource<int>? _choice;

    public LauncherWindow(string title, string websiteLabel, Action abandoned, Action openWebsite)
    {
        _abandoned = abandoned;
        _openWebsite = openWebsite;
        Title = title;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Surface);
        Foreground = new SolidColorBrush(TextColour);

        // Icon and logo come from embedded resources. A missing resource just leaves the window
        // without that item, and the logo image is skipped.
        using (Stream? icon = Resource("icon.png"))
            if (icon != null)
                Icon = new WindowIcon(icon);
        using (Stream? logo = Resource("logo.webp"))
            _logo = logo == null ? null : new Bitmap(logo);
        _version = new TextBlock { IsVisible = false };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.7, IsVisible = false };
        _progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            IsVisible = false,
            Foreground = new SolidColorBrush(ProgressFill),
        };
        _website = new Button { Content = websiteLabel, MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center };
        _website.Click += OnWebsiteClick;
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Right };
        StackPanel heading = new() { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Left };
        if (_logo != null)
            heading.Children.Add(new Image { Source = _logo, Width = 137, Height = 44 });
        heading.Children.Add(_version);
        DockPanel actions = new();
        DockPanel.SetDock(_website, Dock.Left);
        actions.Children.Add(_website);
        actions.Children.Add(_buttons);

        Content = new StackPanel
        {
            Margin = new Thickness(21),
            Spacing = 14,
            Children = { heading, _message, _detail, _progress, actions },
        };
    }

    /// <summary>
    /// While false, every attempt to close the window is cancelled.
    /// </summary>
    public bool MayClose { get; set; } = true;

    public void ShowVersion(string version)
    {
        _version.Text = version;
        _version.IsVisible = !string.IsNullOrEmpty(version);
    }

    /// <summary>
    /// A NaN progress hides the bar, and a negative one shows an indeterminate bar. A value from 0
    /// to 1 fills it, so 0.4 shows 40% against Maximum 1. Say also removes the choice buttons, but
    /// it leaves a pending Ask task uncompleted.
    /// </summary>
    public void Say(string message, string detail = "", double progress = double.NaN)
    {
        _message.Text = message;
        _detail.Text = detail;
        _detail.IsVisible = !string.IsNullOrEmpty(detail);
        _progress.IsVisible = !double.IsNaN(progress);
        _progress.IsIndeterminate = progress < 0;
        _progress.Value = progress > 0 ? progress : 0;
        SetButtons();
    }

    public Task<int> Ask(params string[] labels)
    {
        _choice?.TrySetResult(-1);
        // Continuations run asynchronously, so the awaiting caller's code doesn't run inside the
        // click handler.
        _choice = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        SetButtons(labels);
        return _choice.Task;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!MayClose)
            e.Cancel = true;
        else
            base.OnClosing(e);
    }

    /// <summary>
    /// Buttons and the website handler are detached first. Next, a pending Ask completes with -1,
    /// and only then does the abandoned callback run. The logo bitmap is disposed last, after the
    /// base close handling.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        SetButtons();
        _website.Click -= OnWebsiteClick;
        _choice?.TrySetResult(-1);
        _abandoned();
        base.OnClosed(e);
        _logo?.Dispose();
    }

    private static Stream? Resource(string name) =>
        typeof(LauncherWindow).Assembly.GetManifestResourceStream(name);

    /// <summary>
    /// Handlers are removed from the old buttons before they are cleared. Each new button stores
    /// its index in Tag, which OnButtonClick reads back. With no labels, the row is hidden.
    /// </summary>
    private void SetButtons(params string[] labels)
    {
        foreach (Control child in _buttons.Children)
            if (child is Button button)
                button.Click -= OnButtonClick;
        _buttons.Children.Clear();
        for (int i = 0; i < labels.Length; i++)
        {
            Button button = new()
            {
                Content = labels[i],
                Tag = i,
                MinWidth = 96,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            button.Click += OnButtonClick;
            _buttons.Children.Add(button);
        }

        _buttons.IsVisible = labels.Length > 0;
    }

    private void OnWebsiteClick(object? sender, RoutedEventArgs e)
    {
        _openWebsite();
    }

    private void OnButtonClick(object? sender, RoutedEventArgs e)
    {
        // TrySetResult ignores clicks once the choice is settled, so only the first click counts.
        if (sender is Button { Tag: int index })
            _choice?.TrySetResult(index);
    }
}
