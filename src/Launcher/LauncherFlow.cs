/*
 * Runs the launcher from start to shutdown. Begin calls Run, which first settles any swap journal
 * left in the install (FinishSwap) and then either installs a missing game (InstallGame) or checks
 * the signed manifest and installs a newer release or offers to play. Install probes that the
 * folder can be written, clears an earlier swap, downloads, hashes, unpacks and swaps, then starts
 * the new launcher and watches the journal, rolling back when it never reports itself started. The
 * window is created lazily and shared by every step. `_abandon` is cancelled when the player
 * closes it, and `_pending` holds a swapped-in set whose first start decides whether it stays.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Avalonia.Controls.ApplicationLifetimes;
using PEClassic.Localisation;
using PEClassic.Update;

namespace PEClassic.Launcher;

/// <summary>What the launcher does, less how it looks: the start, the choice between playing and
/// changing, the download, the check of it and the swap, the starting of what was swapped in, and
/// what to do when something stops that.</summary>
internal sealed class LauncherFlow
{
    /// <summary>How long a look at the site may take before the install already made is played.</summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);

    /// <summary>How long a download may take to begin answering, not how long it may take altogether.</summary>
    private static readonly TimeSpan DownloadHeadersTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long the game started after a swap gets to report itself started, first run.</summary>
    private static readonly TimeSpan GameStartTimeout = TimeSpan.FromSeconds(75);

    /// <summary>How long a new launcher gets to report itself started, first run.</summary>
    private static readonly TimeSpan LauncherStartTimeout = TimeSpan.FromSeconds(100);

    /// <summary>How long to wait for the game to quit before touching its files.</summary>
    private static readonly TimeSpan GameQuitTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long to wait for a process to let go after being killed.</summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

    /// <summary>How long to wait for the launcher that swapped to quit before stopping it.</summary>
    private static readonly TimeSpan SwapperQuitTimeout = TimeSpan.FromSeconds(3);

    /// <summary>How often the waiting asks whether there is still a reason to wait.</summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

    /// <summary>How often the download reports how much it has.</summary>
    private static readonly TimeSpan ProgressEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Every step writes here. Begin writes the exit code last, just before shutdown.
    /// </summary>
    private readonly LauncherLog _log = new();
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly TextTable _text;
    private readonly UpdatePlatformKind _platform;
    private readonly string _install;
    /// <summary>
    /// The arguments the launcher does not take for itself. They are handed to the game or to a new
    /// launcher, and they also feed the settings.
    /// </summary>
    private readonly List<string> _passOn = new();
    /// <summary>
    /// The arguments merged with the install's settings file. Setting looks values up here.
    /// </summary>
    private readonly string[] _settings;
    private readonly bool _required;
    /// <summary>
    /// The process id of a game to wait for before swapping. It stays 0 when `-waitfor` is absent
    /// or unparsable, since TryParse writes 0 on failure and NumberStyles.None also refuses signs
    /// and spaces.
    /// </summary>
    private readonly int _waitFor;
    /// <summary>
    /// Cancelled by Abandon when the player closes the window. Downloads, unpacking and manifest
    /// reads stop on it, and each caller checks it before reading their result.
    /// </summary>
    private readonly CancellationTokenSource _abandon = new();

    private LauncherWindow? _window;
    /// <summary>
    /// A swapped-in journal whose game has not yet been seen to start. While it is set,
    /// PlayInstalled goes through StartSwapped so a failed start is rolled back. Install clears it
    /// after committing.
    /// </summary>
    private UpdateJournal? _pending;
    /// <summary>
    /// Set by InstallGame. With it, failures offer a retry instead of play, since there is no game
    /// to fall back on.
    /// </summary>
    private bool _installingGame;

    public LauncherFlow(IClassicDesktopStyleApplicationLifetime desktop, string[] arguments)
    {
        _desktop = desktop;
        // Taken from the running system, so every platform-dependent path and program name below
        // follows this value.
        _platform = OperatingSystem.IsWindows() ? UpdatePlatformKind.Windows
            : OperatingSystem.IsMacOS() ? UpdatePlatformKind.Mac : UpdatePlatformKind.Linux;
        _install = LauncherPlace.Install(_platform);
        // Takes `-required` and `-waitfor N` case-insensitively. For example, ["-waitfor", "1234",
        // "-connect", "h"] gives `_waitFor` 1234 and passes on ["-connect", "h"]. A `-waitfor`
        // with no value after it is passed on like any other argument.
        for (int i = 0; i < arguments.Length; i++)
        {
            if (string.Equals(arguments[i], "-required", StringComparison.OrdinalIgnoreCase))
            {
                _required = true;
            }
            else if (string.Equals(arguments[i], "-waitfor", StringComparison.OrdinalIgnoreCase) && i + 1 < arguments.Length)
            {
                i++;
                int.TryParse(arguments[i], NumberStyles.None, CultureInfo.InvariantCulture, out _waitFor);
            }
            else
            {
                // Everything else is for the game in the end.
                _passOn.Add(arguments[i]);
            }
        }
        // The text comes first so later steps can show messages. ReadSettings needs `_install` and
        // `_passOn`, so it must follow the loop.
        _text = LoadText();
        _settings = ReadSettings();
    }

    /// <summary>Starts what the launcher does, without waiting for it to finish.</summary>
    public async void Begin()
    {
        int code;
        try
        {
            code = await Run();
        }
        catch (Exception error)
        {
            _log.Write("Stopped by an error: " + error);
            code = 1;
            try
            {
                // The error is shown with only the download page and quit offered, since the state
                // of the install is unknown.
                await GiveUp(_text.Format("launcher.error", [error.Message]), canPlay: false);
            }
            catch (Exception show)
            {
                // Still there is nowhere left to say it.
                _log.Write("The error could not be shown: " + show.Message);
            }
        }
        _log.Write("Quits with " + code.ToString(CultureInfo.InvariantCulture) + ".");
        // The window is allowed to close before Shutdown, since steps such as StartSwapped set
        // MayClose to false while they wait.
        if (_window != null)
        {
            _window.MayClose = true;
        }
        _desktop.Shutdown(code);
    }

    /// <summary>
    /// Worked out again on each use from the install folder and platform.
    /// </summary>
    private string GameProgram { get { return UpdatePlatforms.GameProgram(_install, _platform); } }

    /// <summary>Checks for an update, installs it when one is offered, and otherwise offers to play.</summary>
    private async Task<int> Run()
    {
        // Everything here leads to one exit code: 0 for a normal end or a hand-over, 1 for a
        // failure shown to the player.
        _log.Write("Launcher in " + _install + (_required ? ", the update needed" : string.Empty)
            + "; the game's arguments: " + string.Join(" ", _passOn));
        if (_platform == UpdatePlatformKind.Mac && LauncherPlace.IsTranslocated(_install))
        {
            // A translocated copy cannot swap its own files.
            return await GiveUp(_text["launcher.translocated"], canPlay: false);
        }

        // A swap this install started last time is finished first, before the game is looked at
        // or anything is downloaded; where it leaves the launcher the game is for, and carries on.
        UpdateJournal? journal = UpdateInstall.Read(_install);
        if (journal != null)
        {
            // FinishSwap gives a number when this launcher should quit with it at once, and null
            // when the flow carries on.
            int? finished = await FinishSwap(journal);
            if (finished is int code)
            {
                return code;
            }
        }

        // With no game program present, the install is treated as empty, unless updates are turned
        // off.
        if (!File.Exists(GameProgram))
        {
            if (string.Equals(Setting("-update"), "off", StringComparison.OrdinalIgnoreCase))
            {
                // There is nothing here to play, and nowhere the game is allowed to come from.
                return await GiveUp(_text.Format("launcher.game-missing", [Path.Combine(_install, "Game")]), canPlay: false);
            }
            return await InstallGame();
        }

        // When the release cannot be read, version "0.0.0" and protocol -1 stand in. Unless
        // `-required` is given, such an install is not checked and only play is offered.
        bool named = UpdateInstall.TryReadRelease(_install, out string version, out int protocol);
        if (!named)
        {
            _log.Write("The install names no release.");
            version = "0.0.0";
            protocol = -1;
        }
        string firstLine = named ? _text.Format("launcher.updates-off", [version]) : _text["launcher.no-release"];
        string why = string.Empty;

        // `off` asks for no traffic with the site and no writing about it; what is installed is played.
        if (_required || (named && !string.Equals(Setting("-update"), "off", StringComparison.OrdinalIgnoreCase)))
        {
            string baseUrl = BaseUrl();
            Window().Say(_text["launcher.checking"], string.Empty, -1);

            (UpdateManifest? manifest, string? whyNot) = await ReadManifest(baseUrl);
            // A window closed during the check ends the launcher with 0 and nothing changed.
            if (_abandon.IsCancellationRequested)
            {
                return 0;
            }

            // No manifest, whether unreachable, unsigned or unreadable, means no offer.
            UpdateOffer offer = manifest?.OfferTo(version, JoinsPeClassicServer()) ?? UpdateOffer.None;
            if (_required && offer == UpdateOffer.Optional)
            {
                // The game was refused at the join, so what is offered is needed.
                offer = UpdateOffer.Required;
            }
            UpdateDownload? download = manifest?.For(_platform);
            bool needsNewerLauncher = manifest != null && manifest.NeedsNewerLauncher;

            // One line in the logger for what the comparison came out as, since nobody tests it in the field.
            _log.Write("Installed " + version + " (protocol " + protocol.ToString(CultureInfo.InvariantCulture)
                + "), published " + (manifest == null ? "nothing" : manifest.Version.Length == 0 ? "a release it cannot read" : manifest.Version)
                + ": " + offer
                + (needsNewerLauncher ? ", needing a newer launcher" : download == null ? ", no download for this platform" : string.Empty) + ".");

            // A manifest asking for a newer launcher stops the flow only when its release is
            // unreadable or something is offered. When the installed release is current, it falls
            // through to play.
            if (needsNewerLauncher)
            {
                if (manifest!.Version.Length == 0 || offer != UpdateOffer.None)
                {
                    return await GiveUp(_text["launcher.too-old"], canPlay: offer != UpdateOffer.Required && !_required);
                }
            }

            // An offer with no download for this platform falls through. Without `-required`, it
            // ends at the up-to-date or failed-check prompt.
            if (offer != UpdateOffer.None && download != null)
            {
                return await Install(baseUrl, manifest!, download, version, required: offer == UpdateOffer.Required);
            }

            if (_required)
            {
                // The game asked for an update, and there is none to give it!
                return await GiveUp(_text["launcher.no-update"], canPlay: false);
            }
            // Only a failed check carries a reason as its second line. A current install shows
            // none.
            firstLine = _text.Format(manifest == null ? "launcher.check-failed" : "launcher.up-to-date", [version]);
            why = manifest == null ? whyNot ?? string.Empty : string.Empty;
        }

        LauncherWindow window = Window();
        window.Say(firstLine, why);
        // The first button is play. Any other answer quits with 0.
        if (await window.Ask([_text["launcher.play"]]) == 0)
        {
            return await PlayInstalled();
        }
        return 0;
    }

    /// <summary>Installs the game, as far as the site goes, for an install that holds none.</summary>
    private async Task<int> InstallGame()
    {
        // Set before anything else, so every Fail and retry prompt from here on offers another try
        // instead of play.
        _installingGame = true;
        string baseUrl = BaseUrl();
        _log.Write("The install holds no game, so the newest release is installed.");

        // A failed try ends saying so there and waits for another; there is no game to fall back on.
        int code;
        // Each pass reads the manifest again. A -1 from OfferRetry, which Install also reaches
        // through Fail while `_installingGame` is set, starts another pass. Any other code ends
        // the loop.
        do
        {
            Window().Say(_text["launcher.finding"], string.Empty, -1);
            (UpdateManifest? manifest, string? whyNot) = await ReadManifest(baseUrl);
            if (_abandon.IsCancellationRequested)
            {
                return 0;
            }
            if (manifest != null && manifest.NeedsNewerLauncher)
            {
                _log.Write("Published " + (manifest.Version.Length == 0 ? "a release it cannot read" : manifest.Version) + ", needing a newer launcher.");
                return await GiveUp(_text["launcher.too-old"], canPlay: false);
            }

            UpdateDownload? download = manifest?.For(_platform);
            if (download != null)
            {
                _log.Write("Published " + manifest!.Version + ", to install.");
                // An empty installed release makes Before and FailedStart speak of a first
                // install, with nothing to put back.
                code = await Install(baseUrl, manifest!, download, installed: string.Empty, required: false);
            }
            else if (manifest == null)
            {
                code = await OfferRetry(_text["launcher.install-unreachable"], whyNot ?? string.Empty);
            }
            else
            {
                _log.Write("Published " + manifest.Version + ", with no download for this platform.");
                code = await OfferRetry(_text["launcher.install-none"], string.Empty);
            }
        }
        while (code == -1);
        return code;
    }

    /// <summary>Says why there is nothing to play and offers to have another go; asks again when it says yes.</summary>
    private async Task<int> OfferRetry(string reason, string detail)
    {
        _log.Write("Shows: " + reason);
        LauncherWindow window = Window();
        window.MayClose = true;
        window.Say(reason, detail);
        // The first button, try again, gives -1, which InstallGame loops on. Anything else quits
        // with 1.
        return await window.Ask([_text["launcher.try-again"], _text["launcher.quit"]]) == 0 ? -1 : 1;
    }

    /// <summary>Looks at the launcher a swap left this install with, and says what to do about the game.</summary>
    private async Task<int?> FinishSwap(UpdateJournal journal)
    {
        // The journal's State says how far the swap got. Each case either returns a code to quit
        // with or returns null to carry on into Run.
        _log.Write("Found the swap from " + Before(journal.From) + " to " + journal.To + ", " + journal.State
            + ", by process " + journal.Process.ToString(CultureInfo.InvariantCulture) + ".");
        switch (journal.State)
        {
            // The process in the journal is the one that swapped. While it still runs, this
            // launcher quits with 0 and leaves the swap to it.
            case "swapping" when IsProgramRunning(journal.Process):
                // The launcher of that try is still at it.
                _log.Write("Its swapper is still at it.");
                return 0;
            case "swapping":
                // The swap was cut short, so what it replaced is put back.
                await Task.Run(() => UpdateInstall.RollBack(_install, journal));
                _log.Write("It was cut short, so " + journal.From + " was put back.");
                return null;
            // A swap made by the game, whose process still runs and waits. This launcher starts
            // the new game itself and ends with that result.
            case "swapped" when !journal.ByLauncher && IsProgramRunning(journal.Process):
                // The game that was open swapped this in and is waiting for it to come up.
                _log.Write("The game that swapped waits for the new game, so it is started.");
                return await StartSwapped(journal);
            case "swapped":
                // Whether this file set starts or goes back is decided when it is played.
                journal.State = "launched";
                await Task.Run(() => UpdateInstall.Write(_install, journal));
                _pending = journal;
                if (journal.ByLauncher)
                {
                    await LetSwapperGo(journal.Process);
                }
                return null;
            // The state was already written by an earlier run, so only `_pending` is set again and
            // the first start still decides.
            case "launched":
                // Its swapper tried to start it more than once before this said what to do.
                _pending = journal;
                return null;
            default:
                // `started`, or a mark nothing here can read: the game came up, so what is on the way
                // is gone and what is swapped in stays.
                try
                {
                    // The Boolean result is not used here. A failure to clear is left for Install,
                    // which commits the earlier journal again before the next download.
                    UpdateInstall.Commit(_install, journal);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // The journal and what it holds go with the next download, which tries again.
                    _log.Write("The old files could not be cleared away yet: " + error.Message);
                }
                return null;
        }
    }

    /// <summary>Starts the game that was swapped in, and puts back what it replaced when it does not start.</summary>
    private async Task<int> StartSwapped(UpdateJournal journal)
    {
        LauncherWindow window = Window();
        window.Say(_text.Format("launcher.starting", [journal.To]), string.Empty, -1);
        // The window may not close while the new game is being watched, so the flow cannot be cut
        // off between the start and a rollback.
        window.MayClose = false;
        UpdateProcess? game = null;
        try
        {
            game = StartGame();
        }
        catch (Exception error) when (IsStartFailure(error))
        {
            _log.Write(journal.To + " could not be started: " + error.Message);
        }
        // With launcherStarts false, only "started" or a journal already gone count. "launched"
        // does not, since this launcher wrote it itself.
        bool started = game != null && await WaitForStarted(game, GameStartTimeout, launcherStarts: false);
        if (started)
        {
            game!.Dispose();
            _log.Write(journal.To + " has started.");
            return 0;
        }

        // A game that started but never reported is killed, so its files are released before
        // anything is put back.
        await Stop(game);
        // The swapping process still runs, so it is left to roll back. Rolling back here as well
        // would have two processes moving the same files.
        if (IsProgramRunning(journal.Process))
        {
            // The launcher keeping watch puts it back and says so in its window, which is still open.
            _log.Write(journal.To + " did not start; its swapper puts " + Before(journal.From) + " back.");
            return 1;
        }
        await Task.Run(() => UpdateInstall.RollBack(_install, journal));
        // Window() was called at the top of this method, so the window exists. The version shown
        // is now the one put back.
        ShowInstalledVersion();
        return await GiveUp(FailedStart(journal.To, journal.From), canPlay: false);
    }

    private static string Before(string from)
    {
        // An empty from means the swap was a first install, with no earlier release.
        return from.Length > 0 ? from : "the launcher alone";
    }

    private string FailedStart(string to, string from)
    {
        // Two texts: one names the release put back, and one is for a first install that had
        // nothing to return to.
        return from.Length > 0 ? _text.Format("launcher.failed-start", [to, from]) : _text.Format("launcher.failed-first-start", [to]);
    }

    /// <summary>Says what happened to an install, and where the player should go to fix it.</summary>
    private async Task<int> Fail(string reason, bool required)
    {
        // ClearLeftovers deletes only when no journal remains, so files still needed for a
        // rollback survive a failure.
        ClearLeftovers();
        // During a first install the player gets another try. Otherwise play is offered unless the
        // update was required.
        return _installingGame ? await OfferRetry(reason, string.Empty) : await GiveUp(reason, canPlay: !required);
    }

    /// <summary>Downloads what the manifest names, checks it, and puts it in place before starting over.</summary>
    private async Task<int> Install(string baseUrl, UpdateManifest manifest, UpdateDownload download, string installed, bool required)
    {
        LauncherWindow window = Window();

        // The probe runs before anything else, so an install that cannot be written fails before
        // any download.
        string? cannotUpdate = CannotUpdateHere();
        if (cannotUpdate != null)
        {
            return await Fail(cannotUpdate, required);
        }

        // What an earlier swap left behind is settled and cleared away before anything of this try
        // is written, so what this try writes cannot be mistaken for an old swap being recovered from.
        string folder = UpdateInstall.UpdateFolder(_install);
        try
        {
            UpdateJournal? earlier = UpdateInstall.Read(_install);
            // An earlier swap is committed first. When that cannot finish, the new release is
            // refused and the message names the release the earlier swap left in.
            if (earlier != null && !UpdateInstall.Commit(_install, earlier))
            {
                return await Fail(_text.Format("launcher.failed-install", [manifest.Version, earlier.To]), required);
            }
            // The earlier journal is committed, so nothing is pending any more, and PlayInstalled
            // goes straight to Play.
            _pending = null;
            UpdateInstall.DeleteLeftovers(_install);
            Directory.CreateDirectory(folder);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return await Fail(FailedInstall(manifest.Version, error), required);
        }

        string archive = Path.Combine(folder, download.File);
        string detail = required ? _text["launcher.update-needed-detail"] : string.Empty;
        // The URL is the base, the manifest's folder, a slash and the file. For example, base
        // "b/", folder "f" and file "a.zip" give "b/f/a.zip".
        string? downloadError = await Download(baseUrl + manifest.Folder + "/" + download.File, archive, manifest.Version, download.Size, detail);
        // Download also returns null when cancelled, so the cancellation is checked before its
        // result. Otherwise a partial file would go on to be verified.
        if (_abandon.IsCancellationRequested)
        {
            return Abandoned();
        }
        if (downloadError != null)
        {
            return await Fail(_text.Format("launcher.failed-download", [downloadError]), required);
        }

        window.Say(_text["launcher.verifying"], string.Empty, -1);
        // Hashing the whole archive runs off the UI thread so the window keeps painting.
        bool matches = await Task.Run(() => Matches(archive, download));
        if (_abandon.IsCancellationRequested)
        {
            return Abandoned();
        }
        if (!matches)
        {
            return await Fail(_text["launcher.failed-match"], required);
        }

        window.Say(_text["launcher.unpacking"], string.Empty, -1);
        string staged = UpdateInstall.StagedFolder(_install);
        // Unpack also returns null when cancelled, which is why the token is checked first.
        string? unpackError = await Unpack(archive, staged);
        if (_abandon.IsCancellationRequested)
        {
            return Abandoned();
        }
        if (unpackError != null)
        {
            return await Fail(_text.Format("launcher.failed-unpack", [unpackError]), required);
        }

        // A download that carries nothing to start is put away, not made the game.
        string? missing = MissingProgram(staged);
        if (missing != null)
        {
            return await Fail(_text.Format("launcher.failed-missing", [missing]), required);
        }

        // The launcher's own assemblies are loaded while its files are still in place.
        int carried = await Task.Run(LauncherAssemblies.LoadAll);
        _log.Write("Loaded the launcher's " + carried.ToString(CultureInfo.InvariantCulture) + " assemblies before the swap.");

        UpdateJournal? journal = null;
        // Each pass waits for the game to quit and then tries the swap. The loop repeats only when
        // the player asks to retry after a file was in use.
        while (journal == null)
        {
            window.MayClose = false;
            window.Say(_text["launcher.installing"], string.Empty, -1);
            await WaitForGameToQuit();
            try
            {
                // `byLauncher: true` and this process id are recorded in the journal. The new
                // launcher reads both in FinishSwap and calls LetSwapperGo on this process.
                journal = await Task.Run(() => UpdateInstall.Swap(_install, staged, installed, manifest.Version,
                    UpdatePlatforms.ExecutableUnit(_platform), Environment.ProcessId, byLauncher: true));
            }
            catch (UpdateFileException busy) when (busy.InUse)
            {
                // Nothing was changed: the names that could be changed were put back before this.
                _log.Write(busy.Path + " was open in another program, so nothing was changed.");
                // Null from OfferRetryInUse means try again. A number is the code to quit with.
                int? offered = await OfferRetryInUse(_text.Format("launcher.file-in-use", [manifest.Version, busy.Path]), required);
                if (offered is int code)
                {
                    return code;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Whatever of the swap reached the drive is taken back before this says so, so
                // retrying downloads the update again instead of finding a set half in.
                return await Fail(FailedInstall(manifest.Version, error), required);
            }
        }
        _log.Write("Swapped " + Before(installed) + " for " + manifest.Version + ".");
        window.Say(_text.Format("launcher.starting", [manifest.Version]), string.Empty, -1);

        UpdateProcess? launcher = null;
        try
        {
            // The new launcher gets the same passed-on arguments and runs in the install folder,
            // where it finds the journal in FinishSwap.
            launcher = UpdateProcess.Start(_platform,
                Path.Combine(_install, UpdatePlatforms.Executable(_platform)), _passOn, _install);
        }
        catch (Exception error) when (IsStartFailure(error))
        {
            _log.Write("The new launcher could not be started: " + error.Message);
        }

        // Until the new launcher reports itself started, what was swapped out stays to be put back:
        // a launcher that cannot start is no better than a game that will not.
        bool started = launcher != null && await WaitForStarted(launcher, LauncherStartTimeout, launcherStarts: true);
        if (started)
        {
            // The handle is released without waiting for the process. Returning 0 shuts this
            // launcher down, which the new one waits for in LetSwapperGo.
            launcher!.Dispose();
            _log.Write("The launcher of " + manifest.Version + " has started.");
            return 0;
        }
        // The new launcher is killed before the rollback so it holds no files that are being put
        // back.
        await Stop(launcher);
        await Task.Run(() => UpdateInstall.RollBack(_install, journal));
        _log.Write("The launcher of " + manifest.Version + " did not start, so " + Before(installed) + " was put back.");
        return await Fail(FailedStart(manifest.Version, installed), required);
    }

    /// <summary>The reason an install failed, as the player is shown it.</summary>
    private string FailedInstall(string version, Exception error)
    {
        // The exception type and its HResult in hex are logged only. The player sees one of the
        // messages below.
        _log.Write("The install failed: " + error.GetType().Name + " 0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture) + " " + error.Message);
        if (error is UpdateFileException locked)
        {
            // An UpdateFileException names the file that failed, and the message shows that path.
            return _text.Format("launcher.failed-install", [version, locked.Path]);
        }
        return UpdateInstall.IsInUse(error)
            ? _text.Format("launcher.files-in-use", [version])
            : _text.Format("launcher.failed-install", [version, error.Message]);
    }

    /// <summary>What to do after a swap changed nothing because a file was in use. Null is a try again;
    /// anything else is what to shut down with.</summary>
    private async Task<int?> OfferRetryInUse(string reason, bool required)
    {
        _log.Write("Shows: " + reason);
        LauncherWindow window = Window();
        window.MayClose = true;
        window.Say(reason);
        // The second button is play only when there is an installed game and the update was not
        // required. Otherwise it is quit.
        bool canPlay = !_installingGame && !required;
        int answer = await window.Ask([_text["launcher.try-again"], _text[canPlay ? "launcher.play" : "launcher.quit"]]);
        if (answer == 0)
        {
            return null;
        }
        ClearLeftovers();
        // 0 is handled above. Answer 1 plays when play was offered, and every other answer quits
        // with 1.
        return canPlay && answer == 1 ? await PlayInstalled() : 1;
    }

    private async Task<string?> Download(string url, string archive, string version, long size, string detail)
    {
        // The total stays fixed for the whole download. The amount done is formatted again on each
        // report.
        string total = Megabytes(size);
        // Progress starts at 0, not -1, so a download shows a determinate bar from the start.
        Window().Say(_text.Format("launcher.downloading", [version, Megabytes(0), total]), detail, 0);
        try
        {
            using HttpClient http = new() { Timeout = DownloadHeadersTimeout };
            using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _abandon.Token);
            response.EnsureSuccessStatusCode();
            await using Stream from = await response.Content.ReadAsStreamAsync(_abandon.Token);
            await using FileStream to = File.Create(archive);
            // Copied 81920 bytes at a time. The token is passed to each read and write so closing
            // the window stops it between chunks.
            byte[] buffer = new byte[81920];
            long done = 0;
            Stopwatch shown = Stopwatch.StartNew();
            int read;
            while ((read = await from.ReadAsync(buffer, _abandon.Token)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), _abandon.Token);
                done += read;
                // The window is told at most once per ProgressEvery. For example, 52428800 of
                // 104857600 bytes shows "50.0" MB and 0.5.
                if (shown.Elapsed >= ProgressEvery)
                {
                    shown.Restart();
                    Window().Say(_text.Format("launcher.downloading", [version, Megabytes(done), total]), detail,
                        size > 0 ? Math.Min(1, (double)done / size) : -1);
                }
            }
            _log.Write("Downloaded " + url + ", " + done.ToString(CultureInfo.InvariantCulture) + " bytes.");
            return null;
        }
        catch (OperationCanceledException) when (_abandon.IsCancellationRequested)
        {
            // The partial archive stays for the caller, which sees the token and calls Abandoned
            // to clear it.
            return null;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException
            or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            _log.Write("The download of " + url + " failed: " + error.Message);
            return error.Message;
        }
    }

    private async Task<string?> Unpack(string archive, string staged)
    {
        UpdateUnpack unpack = new(archive, staged, _platform);
        try
        {
            // Done is polled every Poll, so closing the window is noticed within a quarter second.
            while (!unpack.Done)
            {
                if (_abandon.IsCancellationRequested)
                {
                    return null;
                }
                await Task.Delay(Poll);
            }
            return unpack.Error;
        }
        finally
        {
            // Stop runs on every way out, whether finished, cancelled or failed.
            unpack.Stop();
        }
    }

    /// <summary>Reads the manifest when it is signed by the release key, and why not when there is none.</summary>
    private async Task<(UpdateManifest? Manifest, string? WhyNot)> ReadManifest(string baseUrl)
    {
        string manifestUrl = baseUrl + "latest/manifest.json";
        try
        {
            using HttpClient http = new() { Timeout = CheckTimeout };
            // The manifest and its signature are fetched at once and awaited together. Either
            // failing throws here, and the whole check counts as failed.
            Task<byte[]> manifest = http.GetByteArrayAsync(manifestUrl, _abandon.Token);
            Task<byte[]> signature = http.GetByteArrayAsync(baseUrl + "latest/manifest.sig", _abandon.Token);
            await Task.WhenAll(manifest, signature);
            // The signature is checked over the raw bytes before any parsing, so a manifest that
            // is not signed is never read.
            if (!UpdateSignature.VerifyFile(manifest.Result, signature.Result))
            {
                _log.Write("The manifest at " + manifestUrl + " is not signed by the release key, so it is ignored.");
                return (null, _text["launcher.unsigned"]);
            }
            // A reason from parsing is only logged. The result is returned with no reason, so the
            // caller treats it as a manifest it could reach.
            UpdateManifest? found = UpdateManifest.ParseSigned(Encoding.UTF8.GetString(manifest.Result), out string? whyNot);
            if (whyNot != null)
            {
                _log.Write("The manifest at " + manifestUrl + " is signed but this launcher cannot read it: " + whyNot);
            }
            return (found, null);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or UriFormatException
            or InvalidOperationException or NotSupportedException or InvalidDataException or FormatException)
        {
            _log.Write("No update looked for at " + manifestUrl + ": " + error.Message);
            return (null, error.Message);
        }
    }

    /// <summary>Starts the game, not waiting for it.</summary>
    private async Task<int> Play()
    {
        try
        {
            // The handle is disposed at once. The game is not waited for, and a failure to start
            // is the only thing reported.
            using (StartGame())
            {
            }
            _log.Write("Started the game.");
            return 0;
        }
        catch (Exception error) when (IsStartFailure(error))
        {
            _log.Write("The game could not be started: " + error.Message);
            return await GiveUp(_text.Format("launcher.game-failed", [error.Message]), canPlay: false);
        }
    }

    /// <summary>Starts what was swapped in when there is such, or the game otherwise.</summary>
    private Task<int> PlayInstalled()
    {
        // A pending swapped-in set is started through StartSwapped, so a failed first start is
        // rolled back instead of leaving a broken game.
        return _pending != null ? StartSwapped(_pending) : Play();
    }

    private UpdateProcess StartGame()
    {
        return UpdateProcess.Start(_platform, GameProgram, _passOn, Path.Combine(_install, "Game"));
    }

    /// <summary>Shows a reason with its buttons; the download page button opens the site and asks again.</summary>
    private async Task<int> GiveUp(string reason, bool canPlay)
    {
        _log.Write("Shows: " + reason);
        LauncherWindow window = Window();
        window.MayClose = true;
        window.Say(reason);
        int answer;
        // The download-page button opens the site and the same question is asked again. It is
        // button 1 when play is offered and button 0 otherwise.
        while (true)
        {
            answer = await window.Ask(canPlay
                ? [_text["launcher.play"], _text["launcher.download-page"]]
                : [_text["launcher.download-page"], _text["launcher.quit"]]);
            if (answer != (canPlay ? 1 : 0))
            {
                break;
            }
            await OpenWebsite();
        }
        // Only the play button, shown when canPlay is true, goes on to play. Quit and any other
        // answer give 1.
        return answer == 0 && canPlay ? await PlayInstalled() : 1;
    }

    /// <summary>Opens the website in the player's browser, writing down why when that could not be done.</summary>
    private async Task OpenWebsite()
    {
        try
        {
            // The returned Boolean only says whether the site could be opened, and it is logged
            // either way.
            bool opened = await Window().Launcher.LaunchUriAsync(new Uri("https://launcher-site.example/"));
            _log.Write(opened ? "Opened https://launcher-site.example/." : "https://launcher-site.example/ could not be opened.");
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or IOException)
        {
            _log.Write("https://launcher-site.example/ could not be opened: " + error.Message);
        }
    }

    private void ShowInstalledVersion()
    {
        // An unreadable release leaves the version shown empty.
        string version = string.Empty;
        try
        {
            UpdateInstall.TryReadRelease(_install, out version, out _);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Write("The installed release could not be read: " + error.Message);
        }
        // Callers reach this only once `_window` exists: Window sets it before calling, and
        // StartSwapped has called Window already.
        _window!.ShowVersion(version);
    }

    /// <summary>The window was closed by the player while something was running: its work is taken back.</summary>
    private int Abandoned()
    {
        _log.Write("The player closed the window.");
        ClearLeftovers();
        // Closing the window counts as a normal end, with code 0.
        return 0;
    }

    /// <summary>Takes back the download of a try that ended before the swap, once its journal is gone.</summary>
    private void ClearLeftovers()
    {
        try
        {
            // While a journal exists, the files it points to may still be needed to put a release
            // back, so they are kept.
            if (UpdateInstall.Read(_install) == null)
            {
                UpdateInstall.DeleteLeftovers(_install);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Write("The update folder could not be cleared: " + error.Message);
        }
    }

    /// <summary>Why an update cannot be downloaded here, or null when the update folder can be written to.</summary>
    private string? CannotUpdateHere()
    {
        try
        {
            string folder = UpdateInstall.UpdateFolder(_install);
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, "write-test");
            // An empty file is written and deleted to prove the folder can take new files.
            // Creating the folder alone would not show that.
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A first install and an update get different texts, both naming the install folder.
            return _text.Format(_installingGame ? "launcher.read-only-install" : "launcher.read-only", [_install]);
        }
    }

    /// <summary>What the staged folder is missing to be the program, or null when it is whole.</summary>
    private string? MissingProgram(string staged)
    {
        // The launcher is checked first, so when both are missing only its name is reported.
        string launcher = UpdatePlatforms.Executable(_platform);
        if (!File.Exists(Path.Combine(staged, launcher)))
        {
            return launcher;
        }
        // The game is checked under Game using the same executable name as the launcher, written
        // with a forward slash.
        string game = "Game/" + UpdatePlatforms.Executable(_platform);
        return File.Exists(Path.Combine(staged, game)) ? null : game;
    }

    /// <summary>Waits for a started process to report itself started in the journal, to quit, or to run out of time.</summary>
    private async Task<bool> WaitForStarted(UpdateProcess process, TimeSpan timeout, bool launcherStarts)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            // Whether the process has exited is read before the journal. A process that reports
            // and then quits between the two reads still counts as started.
            bool exited = process.HasExited;
            UpdateJournal? journal = UpdateInstall.Read(_install);
            // A missing journal counts as started, since only a commit removes it.
            if (journal == null || journal.State == "started"
                || (launcherStarts && journal.State == "launched"))
            {
                return true;
            }
            if (exited || clock.Elapsed >= timeout)
            {
                return false;
            }
            await Task.Delay(Poll);
        }
    }

    /// <summary>Waits for the game being switched for to quit, up to a time.</summary>
    private async Task WaitForGameToQuit()
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Returns at once when no `-waitfor` was given, and after GameQuitTimeout even when the
        // game is still running.
        while (_waitFor > 0 && IsProgramRunning(_waitFor) && clock.Elapsed < GameQuitTimeout)
        {
            await Task.Delay(Poll);
        }
    }

    /// <summary>Kills a process and waits a while for it to end.</summary>
    private static async Task Stop(UpdateProcess? process)
    {
        if (process == null)
        {
            return;
        }
        // The process is disposed after at most StopTimeout, whether it has exited or not.
        process.Kill();
        Stopwatch clock = Stopwatch.StartNew();
        while (!process.HasExited && clock.Elapsed < StopTimeout)
        {
            await Task.Delay(Poll);
        }
        process.Dispose();
    }

    /// <summary>Waits a while for the launcher that swapped to quit, and stops it when it does not.</summary>
    private async Task LetSwapperGo(int id)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // The wait ends early once that process is gone. After SwapperQuitTimeout it is killed
        // instead.
        while (IsProgramRunning(id) && clock.Elapsed < SwapperQuitTimeout)
        {
            await Task.Delay(Poll);
        }
        if (!IsProgramRunning(id))
        {
            return;
        }
        try
        {
            using Process other = Process.GetProcessById(id);
            other.Kill();
            _log.Write("The launcher that swapped did not quit, so it was stopped.");
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or
            Win32Exception or NotSupportedException)
        {
            _log.Write("The launcher that swapped could not be stopped: " + error.Message);
        }
    }

    /// <summary>Whether a process other than this one is running under a PE Classic name under that number.</summary>
    private static bool IsProgramRunning(int id)
    {
        // Ids of 0 or less, and this process's own id, never count as running, so a journal naming
        // this launcher is never waited on.
        if (id <= 0 || id == Environment.ProcessId)
        {
            return false;
        }
        try
        {
            using Process process = Process.GetProcessById(id);
            // The number may already belong to another program once the game has quit.
            return !process.HasExited && process.ProcessName.StartsWith("PE Classic", StringComparison.Ordinal);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException
            or Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Whether an error is one that starting a process can fail with.</summary>
    private static bool IsStartFailure(Exception error)
    {
        // These are the failures treated as a program that could not be started. Any other
        // exception reaches Begin's catch.
        return error is InvalidOperationException or Win32Exception
            or DllNotFoundException or EntryPointNotFoundException;
    }

    /// <summary>Whether a download is the one the manifest named, byte for byte.</summary>
    private static bool Matches(string archive, UpdateDownload download)
    {
        try
        {
            // The cheap size comparison comes first, so a file of the wrong length is never
            // hashed.
            if (new FileInfo(archive).Length != download.Size)
            {
                return false;
            }
            using FileStream stream = File.OpenRead(archive);
            // The hash is compared as lowercase hex with ordinary string equality, so the
            // manifest's Sha256 must be lowercase to match.
            return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream)) == download.Sha256;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string Megabytes(long bytes)
    {
        // Divides by 1024 × 1024 and keeps one decimal. For example, 1572864 bytes gives "1.5".
        return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);
    }

    private string? Setting(string argument)
    {
        return LaunchArguments.ValueOf(_settings, argument);
    }

    /// <summary>Where the files to download sit: `-updateurl`, or where an update of this launcher is published.</summary>
    private string BaseUrl()
    {
        string setting = Setting("-updateurl") ?? string.Empty;
        if (setting.Length == 0)
        {
            return "https://launcher-site.example/downloads/";
        }
        // A trailing slash is ensured, since the manifest paths and the download folder are
        // appended directly. For example, "a/b" becomes "a/b/".
        return setting.EndsWith("/", StringComparison.Ordinal) ? setting : setting + "/";
    }

    /// <summary>Whether the game is to join the official server, or names none to join.</summary>
    private bool JoinsPeClassicServer()
    {
        string? setting = Setting("-connect");
        // No `-connect` means the game is taken to join the official server.
        if (string.IsNullOrEmpty(setting))
        {
            return true;
        }
        // Whatever follows the last colon is dropped as a port. A colon at position 0 keeps the
        // whole value. For example, "h:25565" is compared as "h".
        int colon = setting.LastIndexOf(':');
        string host = colon > 0 ? setting.Substring(0, colon) : setting;
        return string.Equals(host, "play.launcher-site.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The arguments given, merged with the install's own `PE Classic.ini` when there is one.</summary>
    private string[] ReadSettings()
    {
        // The process path comes first, in the place a program's own name takes in its arguments.
        List<string> given = [Environment.ProcessPath ?? string.Empty];
        given.AddRange(_passOn);
        string file = Path.Combine(_install, "PE Classic.ini");
        try
        {
            // Without the settings file, the arguments alone are used. A read error also falls
            // back to them.
            return File.Exists(file)
                ? LaunchArguments.Merge(given.ToArray(), File.ReadAllLines(file), _install)
                : given.ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Write("The settings file could not be read: " + error.Message);
            return given.ToArray();
        }
    }

    /// <summary>The English text the launcher carries with it.</summary>
    private TextTable LoadText()
    {
        try
        {
            using Stream? stream = typeof(LauncherFlow).Assembly.GetManifestResourceStream("en.json");
            if (stream != null)
            {
                using StreamReader reader = new(stream, Encoding.UTF8);
                return TextTable.Parse(reader.ReadToEnd(), "en", "en.json");
            }
            _log.Write("The launcher carries no text.");
        }
        catch (Exception error) when (error is IOException or InvalidDataException)
        {
            _log.Write("The launcher's text could not be read: " + error.Message);
        }
        return TextTable.Empty("en");
    }

    private LauncherWindow Window()
    {
        if (_window == null)
        {
            // The window gets Abandon for a close and OnWebsite for its website button. Both are
            // wired once, when the window is first made.
            _window = new LauncherWindow(_text["launcher.title"], _text["launcher.website"], Abandon, OnWebsite);
            // `_window` is assigned before this call because ShowInstalledVersion reads it.
            ShowInstalledVersion();
            _window.Show();
        }
        return _window;
    }

    private void OnWebsite()
    {
        // The task is not awaited. OpenWebsite catches its own failures and logs them.
        _ = OpenWebsite();
    }

    private void Abandon()
    {
        // This cancels every wait and transfer that takes `_abandon`. Each caller then ends with
        // Abandoned or returns 0.
        _abandon.Cancel();
    }
}
