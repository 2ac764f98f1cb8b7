/*
 * Runs the built launcher end to end through LauncherRun: each test starts it in a fresh install,
 * presses its buttons or closes its window, then checks the exit code, the log, the arguments the
 * game recorded and the install's files. Update sites are either UpdateSite or a port with nothing
 * on it, so the outcome never depends on the network. Swapped sets up a half-done update journal
 * in a chosen state, so that the tests can check the launcher's recovery at start. Because the
 * tests share one display and look windows up by title, the collection runs them one at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PEClassic.Launcher;
using PEClassic.Localisation;
using PEClassic.Update;
using Xunit;

namespace PEClassic.Tests;

/// <summary>The launcher as its users start it: the built program in an install folder, under the
/// display the tests run with. These share that display, so they run one at a time.</summary>
[Collection("The launcher's window")]
public class LauncherTests
{
    /// <summary>
    /// The log line for a download that failed to reach its site; a later test counts how many
    /// times it shows.
    /// </summary>
    private const string Unreachable = "Shows: The game could not be downloaded: its website could not be reached.";

    [Fact]
    public void ShowsItsWindowInEnglish()
    {
        // Each "launcher.*" key written in the flow's source must be in the English table, since a
        // missing key reads back as the key in brackets.
        string flow = File.ReadAllText(Path.Combine(Repository(), "src", "Launcher", "LauncherFlow.cs"));
        using Stream text = typeof(LauncherFlow).Assembly.GetManifestResourceStream("en.json")!;
        TextTable table = TextTable.Parse(new StreamReader(text).ReadToEnd(), "en", "en.json");
        foreach (Match key in Regex.Matches(flow, "\"(launcher\\.[a-z-]+)\""))
            Assert.DoesNotContain("[", table[key.Groups[1].Value]);

        using LauncherRun run = new();
        run.Start("-update", "off");
        Assert.Equal("PE Classic", LauncherRun.Tool("xdotool", "getwindowname", run.Window()).Trim());
        Assert.DoesNotContain("carries no text", run.Log);
    }

    [Fact]
    public void PlayStartsTheGameWithTheArgumentsTheLauncherDoesNotTake()
    {
        using LauncherRun run = new();
        // "-waitfor 4321" is taken by the launcher, while every other argument is passed to the
        // game in order; the recorded line ends in a newline.
        run.Start("-update", "off", "-waitfor", "4321", "-connect", "host:1");
        run.Press(0);
        Assert.Equal(0, run.Exit());
        Assert.Equal("-update off -connect host:1\n", run.Arguments);
        Assert.Contains("Started the game.", run.Log);
        Assert.Contains("Quits with 0.", run.Log);
    }

    [Fact]
    public void AGameThatCannotStartIsSaidWithQuitOffered()
    {
        using LauncherRun run = new();
        // With only the owner's read bit set the program is not executable, so starting it fails.
        File.SetUnixFileMode(run.GameProgram, UnixFileMode.UserRead);
        run.Start("-update", "off");
        run.Press(0);
        run.WaitForLog("Shows: The game could not be started:");
        // Once the start has failed, button 1 is Quit, and quitting this way ends with 1.
        run.Press(1);
        Assert.Equal(1, run.Exit());
    }

    [Fact]
    public void UpdatesTurnedOffInTheSettingsFileReachNoSite()
    {
        using UpdateSite site = new([]);
        using LauncherRun run = new();
        // The file's ';' comment and the spaces around '=' are accepted; with updates off no
        // request reaches the site, and the game gets no arguments at all.
        run.Settings("; beside the launcher\nupdate = off\nupdateurl=" + site.Url + "\n");
        run.Start();
        run.Press(0);
        Assert.Equal(0, run.Exit());
        Assert.Equal(0, site.Requests);
        Assert.Equal("\n", run.Arguments);
    }

    [Fact]
    public void WithNoGameAndUpdatesOffItSaysTheGameIsMissing()
    {
        using LauncherRun run = new(game: false);
        run.Start("-update", "off");
        // The message names the Game folder inside the install, the one the game is looked for in.
        run.WaitForLog("Shows: The game is not installed in " + Path.Combine(run.Install, "Game") + ", and updates are turned off.");
        run.Press(1);
        Assert.Equal(1, run.Exit());
    }

    [Fact]
    public void AManifestSignedWithAnotherKeyIsRefusedAndPlayOffered()
    {
        // The manifest is signed with a freshly made key, and the signature is served as base64
        // text, the form manifest.sig takes.
        byte[] manifest = Encoding.UTF8.GetBytes("{\"version\": \"9.0.0\", \"folder\": \"r9\"}");
        using RSA other = RSA.Create(2048);
        byte[] signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            other.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        using UpdateSite site = new(new() { ["latest/manifest.json"] = manifest, ["latest/manifest.sig"] = signature });
        using LauncherRun run = new();
        // The command line wins over the settings file.
        run.Settings("update=off\nupdateurl=" + site.Url + "\n");
        // "-update on" overrides the file's "update=off", so the site is asked, the signature is
        // refused, and no update is offered.
        run.Start("-update", "on");
        run.WaitForLog("Installed 1.0.0 (protocol 1), published nothing: None");
        Assert.Contains("is not signed by the release key, so it is ignored.", run.Log);
        run.Press(0);
        Assert.Equal(0, run.Exit());
        // Only "-update on" reaches the game, because the settings file's values are never added
        // to the game's arguments.
        Assert.Equal("-update on\n", run.Arguments);
    }

    [Theory]
    [InlineData("http")]
    [InlineData("ftp")]
    public void AnUnreachableSiteStillOffersPlay(string scheme)
    {
        using LauncherRun run = new();
        // FreePort gives a port with nothing listening, so both schemes fail and are logged, and
        // Play still starts the game.
        run.Start("-updateurl", scheme + "://127.0.0.1:" + LauncherRun.FreePort());
        run.WaitForLog("No update looked for at " + scheme + "://127.0.0.1:");
        run.Press(0);
        Assert.Equal(0, run.Exit());
        Assert.Contains("Started the game.", run.Log);
    }

    [Fact]
    public void AnEmptyInstallOffersToTryAgainInsteadOfPlay()
    {
        using LauncherRun run = new(game: false);
        // With no game installed, button 0 is Try again instead of Play.
        run.Start("-updateurl", "http://127.0.0.1:" + LauncherRun.FreePort());
        run.WaitForLog(Unreachable);
        run.Press(0);
        run.WaitForLog("The install holds no game");
        // The pause gives a third failed download time to appear if one were coming, so the count
        // must stay at two: the first check plus one retry.
        Thread.Sleep(1000);
        Assert.Equal(2, Regex.Matches(run.Log, Regex.Escape(Unreachable)).Count);
        run.Press(1);
        Assert.Equal(1, run.Exit());
    }

    [Fact]
    public void AnUpdateTheGameNeedsWithNothingToInstallOffersNoPlay()
    {
        using LauncherRun run = new();
        // "-required" asks for an update the site cannot give, so only Quit is offered, and it
        // ends with 1 without starting the game.
        run.Start("-required", "-updateurl", "http://127.0.0.1:" + LauncherRun.FreePort());
        run.WaitForLog("Shows: The game asked for an update, but there is none to install.");
        run.Press(1);
        Assert.Equal(1, run.Exit());
        Assert.Equal(string.Empty, run.Arguments);
    }

    [Fact]
    public void ASwapCutShortIsRolledBackAtStart()
    {
        using LauncherRun run = new();
        // A "swapping" journal whose process is 0 has no swapper left alive, so the launcher rolls
        // the swap back and removes the journal.
        Swapped(run, "swapping", process: 0, byLauncher: true);
        run.Start("-update", "off");
        run.WaitForLog("It was cut short, so 1.0.0 was put back.");
        Assert.Equal("old", File.ReadAllText(Path.Combine(run.Install, "data.txt")));
        Assert.Null(UpdateInstall.Read(run.Install));
    }

    [Fact]
    public void ASwapStillUnderWayIsLeftToItsSwapper()
    {
        using LauncherRun run = new();
        // A live process whose name starts like the swapper's, holding the journal's id, keeps the
        // launcher from touching the swap; it ends with 0 and the state stays "swapping".
        Swapped(run, "swapping", run.Waiting("PE Classic swapper"), byLauncher: true);
        run.Start("-update", "off");
        Assert.Equal(0, run.Exit());
        Assert.Contains("Its swapper is still at it.", run.Log);
        Assert.Equal("swapping", UpdateInstall.Read(run.Install)!.State);
    }

    [Fact]
    public void ASwapByAGameThatWaitsStartsTheNewGame()
    {
        using LauncherRun run = new();
        // With the new release swapped in by a waiting game that is still alive, the launcher
        // starts the new game right away with its arguments, with no button pressed.
        Swapped(run, "swapped", run.Waiting("PE Classic waiting"), byLauncher: false);
        run.Start("-connect", "host:1");
        Assert.Equal(0, run.Exit());
        Assert.Equal("-connect host:1\n", run.Arguments);
        Assert.Equal("started", UpdateInstall.Read(run.Install)!.State);
        Assert.Contains("2.0.0 has started.", run.Log);
    }

    [Fact]
    public void ASwapByALauncherIsMarkedLaunchedAndItsGameDecidesOnPlay()
    {
        using LauncherRun run = new();
        // At start, before the window shows, a launcher-made swap is marked "launched"; after Play
        // it reads "started" and the new data.txt stays.
        Swapped(run, "swapped", process: 0, byLauncher: true);
        run.Start("-update", "off");
        run.Window();
        Assert.Equal("launched", UpdateInstall.Read(run.Install)!.State);
        run.Press(0);
        Assert.Equal(0, run.Exit());
        Assert.Equal("started", UpdateInstall.Read(run.Install)!.State);
        Assert.Equal("new", File.ReadAllText(Path.Combine(run.Install, "data.txt")));
    }

    [Fact]
    public void ALaunchedGameThatDoesNotReportIsTakenBackOut()
    {
        using LauncherRun run = new();
        // This game exits without marking the journal, so the launcher puts 1.0.0 back and says
        // why.
        run.Game("#!/bin/sh\nexit 0\n");
        Swapped(run, "launched", process: 0, byLauncher: true);
        run.Start("-update", "off");
        run.Press(0);
        run.WaitForLog("Shows: Version 2.0.0 did not start, so version 1.0.0 was put back.");
        Assert.Equal("old", File.ReadAllText(Path.Combine(run.Install, "data.txt")));
        Assert.Null(UpdateInstall.Read(run.Install));
    }

    [Fact]
    public void AStartedSwapIsCommitted()
    {
        using LauncherRun run = new();
        // A "started" swap is made final at start: the set-aside copy and the update folder are
        // both gone before the window shows.
        Swapped(run, "started", process: 0, byLauncher: true);
        run.Start("-update", "off");
        run.Window();
        Assert.False(File.Exists(Path.Combine(run.Install, "data.txt.old")));
        Assert.False(Directory.Exists(UpdateInstall.UpdateFolder(run.Install)));
        Assert.Equal("new", File.ReadAllText(Path.Combine(run.Install, "data.txt")));
    }

    [Fact]
    public void TheWebsiteButtonOpensTheSiteOrLogsWhyNot()
    {
        using LauncherRun run = new();
        run.Start("-update", "off");
        // Button -1 is the website button, and the log must show the site's address, whether or
        // not it could be opened.
        run.Press(-1);
        run.WaitForLog("https://launcher-site.example/");
        run.Close();
        Assert.Equal(0, run.Exit());
    }

    [Fact]
    public void ClosingTheWindowDuringTheCheckEndsWithNothingChanged()
    {
        // The listener accepts connections but never answers, so the check is still waiting when
        // the window is closed; the download is cancelled, the launcher ends with 0 and the game
        // never starts.
        TcpListener silent = new(IPAddress.Loopback, 0);
        silent.Start();
        using LauncherRun run = new();
        run.Start("-updateurl", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
        run.Window();
        run.Close();
        Assert.Equal(0, run.Exit());
        silent.Stop();
        Assert.Equal(string.Empty, run.Arguments);
        Assert.Contains("manifest.json: The operation was canceled.", run.Log);
    }

    [Fact]
    public void TheWindowCannotBeClosedWhileTheNewGameStarts()
    {
        using LauncherRun run = new();
        // The game waits 3 seconds before it marks the journal "started", which keeps the new game
        // starting while the close request comes in.
        run.Game("#!/bin/sh\nsleep 3\nsed -i 's/\"launched\"/\"started\"/' \"$(dirname \"$0\")/../PE Classic.update/swap.json\"\n");
        Swapped(run, "launched", process: 0, byLauncher: true);
        run.Start("-update", "off");
        run.Press(0);
        Thread.Sleep(500);
        run.Close();
        // Half a second after Close the window must still be there; once the game reports, the
        // launcher ends with 0.
        Thread.Sleep(1000);
        Assert.NotEmpty(run.Window());
        Assert.Equal(0, run.Exit());
        Assert.Contains("2.0.0 has started.", run.Log);
    }

    /// <summary>A swap from 1.0.0 to 2.0.0 of one file, data.txt, left in a state.</summary>
    private static void Swapped(LauncherRun run, string state, int process, bool byLauncher)
    {
        // The install holds the new data.txt and its set-aside old copy, so a rollback can bring
        // back "old" and a commit can drop the .old file.
        File.WriteAllText(Path.Combine(run.Install, "data.txt"), "new");
        File.WriteAllText(Path.Combine(run.Install, "data.txt.old"), "old");
        UpdateJournal journal = new() { From = "1.0.0", To = "2.0.0", State = state, Process = process, ByLauncher = byLauncher };
        // A single step with Old and New both true: the file was there before the swap and is
        // there after it.
        journal.Steps.Add(new UpdateSwapStep { Path = "data.txt", Old = true, New = true });
        UpdateInstall.Write(run.Install, journal);
    }

    private static string Repository()
    {
        // Climbs from the build output to the first folder holding README.md, which is taken as
        // the repository's root.
        string at = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(at, "README.md")))
            at = Path.GetDirectoryName(at)!;
        return at;
    }
}
