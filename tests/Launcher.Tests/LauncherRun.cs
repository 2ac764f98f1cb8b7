using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using PEClassic.Update;
using Xunit;

namespace PEClassic.Tests;

/// <summary>An install made from the launcher's build output with the game stand-in, the launcher
/// started in it under the display the tests run with, and what it leaves: the log, the stand-in's
/// record of its arguments and the install's files.</summary>
internal sealed class LauncherRun : IDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    public readonly string Install = Directory.CreateTempSubdirectory("install ").FullName;
    private readonly string _data = Directory.CreateTempSubdirectory("data ").FullName;
    /// <summary>The user's local application data folder, not made yet, as on a new account.</summary>
    private string Share => Path.Combine(_data, "share");
    private readonly List<Process> _others = new();
    private Process? _launcher;

    /// <summary>Held open for every run, with the window manager's names for closing a window made
    /// as a desktop makes them, since the launcher only looks those names up.</summary>
    private static readonly IntPtr Display = XOpenDisplay(IntPtr.Zero);
    private static readonly long Protocols, DeleteWindow;

    static LauncherRun()
    {
        if (Display == IntPtr.Zero)
            return;
        Protocols = XInternAtom(Display, "WM_PROTOCOLS", false);
        DeleteWindow = XInternAtom(Display, "WM_DELETE_WINDOW", false);
        XFlush(Display);
    }

    public LauncherRun(bool game = true)
    {
        // The launcher's output is copied along with the tests'; the program itself is copied so that
        // it finds its install here, the rest is linked.
        foreach (string entry in Directory.EnumerateFileSystemEntries(AppContext.BaseDirectory))
        {
            string name = Path.GetFileName(entry);
            if (name == "PE Classic")
                File.Copy(entry, Path.Combine(Install, UpdatePlatforms.Executable(UpdatePlatformKind.Linux)));
            else
                File.CreateSymbolicLink(Path.Combine(Install, name), entry);
        }
        if (game)
            Game(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "game.sh")));
        File.WriteAllText(Path.Combine(Install, "PE Classic.files"), "/release 1.0.0 1\n");
    }

    public string GameProgram => UpdatePlatforms.GameProgram(Install, UpdatePlatformKind.Linux);

    public string Arguments => File.Exists(Path.Combine(Install, "Game", "arguments.txt"))
        ? File.ReadAllText(Path.Combine(Install, "Game", "arguments.txt")) : string.Empty;

    public string Log
    {
        get
        {
            string file = Path.Combine(Share, "PE Classic Launcher", "Launcher.log");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }
    }

    /// <summary>Puts a game program in the install, the stand-in or a script of a test's own.</summary>
    public void Game(string script)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GameProgram)!);
        File.WriteAllText(GameProgram, script);
        File.SetUnixFileMode(GameProgram, (UnixFileMode)0b111_101_101);
    }

    public void Settings(string lines) => File.WriteAllText(Path.Combine(Install, "PE Classic.ini"), lines);

    public void Start(params string[] arguments)
    {
        ProcessStartInfo start = new(Path.Combine(Install, UpdatePlatforms.Executable(UpdatePlatformKind.Linux)), arguments)
        {
            UseShellExecute = false,
        };
        start.Environment["XDG_DATA_HOME"] = Share;
        _launcher = Process.Start(start)!;
    }

    /// <summary>Starts a program that waits, under a name that starts as the game's does, and gives its id.</summary>
    public int Waiting(string name)
    {
        string copy = Path.Combine(_data, name);
        File.Copy("/bin/sleep", copy);
        Process waiting = Process.Start(copy, "60");
        _others.Add(waiting);
        return waiting.Id;
    }

    public void WaitForLog(string text)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!Log.Contains(text, StringComparison.Ordinal))
        {
            Assert.True(clock.Elapsed < Patience, "The log never said \"" + text + "\":\n" + Log);
            Thread.Sleep(100);
        }
    }

    public int Exit()
    {
        Assert.True(_launcher!.WaitForExit(Patience), "The launcher did not end:\n" + Log);
        return _launcher.ExitCode;
    }

    /// <summary>The launcher's window, once it shows.</summary>
    public string Window()
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            string found = Tool("xdotool", "search", "--onlyvisible", "--name", "^PE Classic$").Trim();
            if (found.Length > 0)
                return found.Split('\n')[0];
            Assert.True(clock.Elapsed < Patience && !_launcher!.HasExited, "No window showed:\n" + Log);
            Thread.Sleep(100);
        }
    }

    /// <summary>Presses one of the buttons that the launcher offers, counting from 0; -1 is the website button.</summary>
    public void Press(int button)
    {
        string window = Window();
        // The buttons come with the window's prompt, a moment after it shows.
        Thread.Sleep(700);
        Tool("xdotool", "windowfocus", "--sync", window);
        List<string> keys = ["key", "--delay", "60"];
        keys.AddRange(Enumerable.Repeat("Tab", button + 2));
        keys.Add("space");
        Tool("xdotool", [.. keys]);
    }

    /// <summary>Asks the window to close, as its close box does.</summary>
    public void Close()
    {
        long window = long.Parse(Window());
        long[] message = new long[24];
        message[0] = 33;                                   // ClientMessage
        message[4] = window;
        message[5] = Protocols;
        message[6] = 32;                                   // its data are longs
        message[7] = DeleteWindow;
        XSendEvent(Display, (IntPtr)window, false, IntPtr.Zero, message);
        XFlush(Display);
    }

    public void Dispose()
    {
        foreach (Process one in _others.Append(_launcher).OfType<Process>())
        {
            if (!one.HasExited)
                one.Kill();
            // Gone, so that its window is gone before the next run looks for one.
            one.WaitForExit();
            one.Dispose();
        }
        Directory.Delete(Install, true);
        Directory.Delete(_data, true);
    }

    public static string Tool(string program, params string[] arguments)
    {
        using Process tool = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        string output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return output;
    }

    /// <summary>A port on this machine that nothing listens on.</summary>
    public static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport("libX11.so.6")]
    private static extern long XInternAtom(IntPtr display, string name, bool onlyIfExists);

    [DllImport("libX11.so.6")]
    private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] message);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(IntPtr display);
}

/// <summary>The update site on this machine: the files it is given, and how many requests reached it.</summary>
internal sealed class UpdateSite : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files;
    public int Requests;

    public UpdateSite(Dictionary<string, byte[]> files)
    {
        _files = files;
        Url = "http://127.0.0.1:" + LauncherRun.FreePort() + "/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Serve();
    }

    public string Url { get; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            Interlocked.Increment(ref Requests);
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out byte[]? body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
