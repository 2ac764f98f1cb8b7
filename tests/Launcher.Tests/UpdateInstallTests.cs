/*
 * Tests UpdateInstall on a temporary game folder that holds release 1.0.0 with its "PE
 * Classic.files" list. Staged puts release 2.0.0 in the staged folder. Swap moves it in and writes
 * a journal, which Read loads back; RollBack and Commit then close the swap the two ways it can
 * end. The tests also cover the helpers that list units and files and that read the release line.
 */
using PEClassic.Update;
using Xunit;

namespace PEClassic.Tests;

public class UpdateInstallTests : IDisposable
{
    private const string Launcher = "PE Classic.x86_64";
    private readonly string _game = Directory.CreateTempSubdirectory("game ").FullName;

    public UpdateInstallTests()
    {
        Put(_game, Launcher, "launcher 1");
        Put(_game, "old.dll", "o");
        Put(_game, "data/a.bin", "a1");
        Put(_game, "PE Classic.ini", "mine");
        Put(_game, "PE Classic.files", "/release 1.0.0 1\n" + Launcher + "\nold.dll\n\ndata\\a.bin\nPE Classic.ini\n../outside\n");
    }

    public void Dispose() => Directory.Delete(_game, true);

    /// <summary>Release 2.0.0 staged in the update folder: old.dll dropped, data/new/b.bin new.</summary>
    private string Staged()
    {
        string staged = UpdateInstall.StagedFolder(_game);
        Put(staged, Launcher, "launcher 2");
        Put(staged, "data/a.bin", "a2");
        Put(staged, "data/new/b.bin", "b");
        Put(staged, "PE Classic.ini", "theirs");
        Put(staged, "PE Classic.files", "/release 2.0.0 2\n" + Launcher + "\ndata/a.bin\ndata/new/b.bin\n");
        return staged;
    }

    [Fact]
    public void SwapPutsTheStagedReleaseInWithTheProgramLastAndRollBackTakesItOut()
    {
        // The expected step order puts the removed old.dll first, then the file list and the
        // release's files, and the launcher program last.
        UpdateJournal journal = UpdateInstall.Swap(_game, Staged(), "1.0.0", "2.0.0", Launcher, 42, byLauncher: true);

        Assert.Equal(("swapped", 42, true), (journal.State, journal.Process, journal.ByLauncher));
        Assert.Equal(["old.dll", "PE Classic.files", "data/a.bin", "data/new/b.bin", Launcher], journal.Steps.Select(step => step.Path));
        // Old is false only for data/new/b.bin, which did not exist before, and New is false only
        // for old.dll, which 2.0.0 drops.
        Assert.Equal([true, true, true, false, true], journal.Steps.Select(step => step.Old));
        Assert.Equal([false, true, true, true, true], journal.Steps.Select(step => step.New));
        Assert.Equal(journal.ToJson(), UpdateInstall.Read(_game)!.ToJson());
        Assert.False(File.Exists(Path.Combine(_game, "old.dll")));
        // PE Classic.ini keeps "mine" although the staged folder holds "theirs", because neither
        // file list names it.
        Assert.Equal(("a2", "b", "launcher 2", "mine"), (Text("data/a.bin"), Text("data/new/b.bin"), Text(Launcher), Text("PE Classic.ini")));
        Assert.True(UpdateInstall.TryReadRelease(_game, out string version, out int protocol));
        Assert.Equal(("2.0.0", 2), (version, protocol));

        // Rollback brings back every old file, removes the folder that only the new release made,
        // leaves no .old copies and deletes the journal.
        UpdateInstall.RollBack(_game, UpdateInstall.Read(_game)!);

        Assert.Equal(("o", "a1", "launcher 1", "mine"), (Text("old.dll"), Text("data/a.bin"), Text(Launcher), Text("PE Classic.ini")));
        Assert.False(Directory.Exists(Path.Combine(_game, "data", "new")));
        Assert.Empty(Directory.GetFiles(_game, "*.old", SearchOption.AllDirectories));
        Assert.Null(UpdateInstall.Read(_game));
        Assert.True(UpdateInstall.TryReadRelease(_game, out version, out _));
        Assert.Equal("1.0.0", version);
    }

    [Fact]
    public void CommitClearsTheSetAsideCopiesAndTheUpdateFolder()
    {
        UpdateJournal journal = UpdateInstall.Swap(_game, Staged(), "1.0.0", "2.0.0", Launcher, 42);
        Assert.True(UpdateInstall.Commit(_game, journal));
        Assert.Empty(Directory.GetFiles(_game, "*.old", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(UpdateInstall.UpdateFolder(_game)));
        Assert.Equal(("a2", "launcher 2"), (Text("data/a.bin"), Text(Launcher)));
        // A second Commit on a swap already committed still returns true.
        Assert.True(UpdateInstall.Commit(_game, journal));
    }

    [Fact]
    public void ASwapThatCannotFinishIsTakenBackAndNamesTheUnit()
    {
        string staged = Staged();
        // A file stands where the staged release has a folder, so the swap fails partway; the
        // exception names that unit, and everything already moved is put back with no journal
        // left.
        Put(_game, "stray", "a file where the release has a folder");
        Put(staged, "stray/inside", "x");
        UpdateFileException error = Assert.Throws<UpdateFileException>(
            () => UpdateInstall.Swap(_game, staged, "1.0.0", "2.0.0", Launcher, 42));
        Assert.Equal(("stray/inside", false), (error.Path, error.InUse));
        Assert.Equal(("o", "a1", "launcher 1"), (Text("old.dll"), Text("data/a.bin"), Text(Launcher)));
        Assert.False(Directory.Exists(Path.Combine(_game, "data", "new")));
        Assert.True(UpdateInstall.TryReadRelease(_game, out string version, out _));
        Assert.Equal("1.0.0", version);
        Assert.Null(UpdateInstall.Read(_game));
    }

    [Fact]
    public void AJournalThatIsMissingOrBrokenReadsAsNone()
    {
        Assert.Null(UpdateInstall.Read(_game));
        Put(UpdateInstall.UpdateFolder(_game), "swap.json", "{ broken");
        Assert.Null(UpdateInstall.Read(_game));
        Put(UpdateInstall.UpdateFolder(_game), "swap.json",
            "{\"to\": \"2.0.0\", \"process\": 7, \"steps\": [{\"path\": \"a\", \"old\": true}, {\"path\": \"../b\", \"new\": true}, {\"path\": \"/c\"}]}");
        UpdateJournal journal = UpdateInstall.Read(_game)!;
        Assert.Equal(("", "2.0.0", "swapping", 7, false), (journal.From, journal.To, journal.State, journal.Process, journal.ByLauncher));
        Assert.Equal(("a", true, false), (journal.Steps.Single().Path, journal.Steps.Single().Old, journal.Steps.Single().New));
        UpdateInstall.DeleteLeftovers(_game);
        Assert.False(Directory.Exists(UpdateInstall.UpdateFolder(_game)));
    }

    [Fact]
    public void AReleaseIsItsSafeFilesWithAnAppFolderAsOneUnit()
    {
        // Everything under "PE Classic.app" counts as one unit, a backslash becomes a slash,
        // "../x" is dropped and the repeated "c" appears once.
        Assert.Equal(["PE Classic.app", "a/b.txt", "c"], UpdateInstall.Units(
            ["PE Classic.app/Contents/MacOS/PE Classic", "PE Classic.app/Contents/Info.plist", "a\\b.txt", "../x", "c", "c"]));
        // FilesUnder lists what is on disk, here in ordinal order, while InstalledFiles keeps the
        // list's order and leaves out the list file itself.
        Assert.Equal(["PE Classic.files", "PE Classic.ini", Launcher, "data/a.bin", "old.dll"], UpdateInstall.FilesUnder(_game));
        Assert.Equal([Launcher, "old.dll", "data/a.bin", "PE Classic.ini"], UpdateInstall.InstalledFiles(_game));
        Assert.True(UpdateInstall.IsSafeRelative("data/x.bin"));
        // Empty paths, rooted paths, empty parts, "." and ".." are refused, with either slash.
        foreach (string unsafePath in new[] { "", "/a", "a//b", "a/./b", "a/../b", "a\\..\\b", ".." })
            Assert.False(UpdateInstall.IsSafeRelative(unsafePath), unsafePath);
    }

    [Theory]
    [InlineData("/release 1.4.2\n")]
    [InlineData("/release 1.4.2 +7\n")]
    [InlineData("1.4.2 7\n")]
    public void AReleaseLineWithoutAVersionAndAProtocolNamesNoRelease(string files)
    {
        // The release line needs "/release" followed by a version and a plain number; when it
        // fails, the out values are reset to the empty string and 0.
        Put(_game, "PE Classic.files", files);
        Assert.False(UpdateInstall.TryReadRelease(_game, out string version, out int protocol));
        Assert.Equal((string.Empty, 0), (version, protocol));
    }

    private string Text(string relative) => File.ReadAllText(Path.Combine(_game, relative));

    internal static void Put(string folder, string relative, string text)
    {
        string file = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }
}
