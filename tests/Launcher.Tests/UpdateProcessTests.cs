/*
 * Tests for starting and stopping update processes, quoting Windows arguments and loading the
 * launcher's assemblies. The Ended helper polls HasExited every 50 ms and fails after 200 polls,
 * about ten seconds.
 */
using PEClassic.Launcher;
using PEClassic.Update;
using Xunit;

namespace PEClassic.Tests;

public class UpdateProcessTests
{
    [Theory]
    [InlineData(UpdatePlatformKind.Linux)]
    [InlineData(UpdatePlatformKind.Mac)]
    public void AStartedProgramIsSeenToEndWithItsCode(UpdatePlatformKind platform)
    {
        // It ends with 3 only when it was started in the working directory it was given.
        using UpdateProcess process = UpdateProcess.Start(platform, "/bin/sh", ["-c", "[ \"$(pwd -P)\" = / ] && exit 3"], "/");
        Assert.Equal(3, Ended(process).ExitCode);
    }

    [Fact]
    public void KillEndsAProgram()
    {
        using UpdateProcess process = UpdateProcess.Start(UpdatePlatformKind.Linux, "sleep", ["30"], "/");
        Assert.False(process.HasExited);
        process.Kill();
        // The test expects a killed program to report 128 plus signal 9, which is 137.
        Assert.Equal(128 + 9, Ended(process).ExitCode);
    }

    [Fact]
    public void AProgramThatIsNotThereCannotBeStarted()
    {
        // A missing program surfaces as an InvalidOperationException from Start, not as a process
        // that ends at once.
        Assert.Throws<InvalidOperationException>(() => UpdateProcess.Start(UpdatePlatformKind.Linux, "/no/such/program", [], "/"));
    }

    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", "\"\"")]
    [InlineData("a b", "\"a b\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("my dir\\", "\"my dir\\\\\"")]
    [InlineData("c:\\a b\\c", "\"c:\\a b\\c\"")]
    public void WindowsQuotingKeepsEachArgumentWhole(string argument, string quoted)
    {
        Assert.Equal(quoted, UpdateProcess.WindowsQuoted(argument));
    }

    [Fact]
    public void LoadAllLoadsWhatTheLauncherReferences()
    {
        int before = AppDomain.CurrentDomain.GetAssemblies().Length;
        // LoadAll returns a count that must be at least the number of assemblies loaded before the
        // call.
        Assert.True(LauncherAssemblies.LoadAll() >= before);
        Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), one => one.GetName().Name == "Avalonia.Themes.Fluent");
    }

    private static UpdateProcess Ended(UpdateProcess process)
    {
        for (int wait = 0; !process.HasExited; wait++)
        {
            Assert.True(wait < 200, "The program did not end.");
            Thread.Sleep(50);
        }
        return process;
    }
}
