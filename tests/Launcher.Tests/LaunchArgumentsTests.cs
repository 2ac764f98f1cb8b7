/*
 * Checks how LaunchArguments.Merge folds the settings file's lines into the command line, which
 * keeps its own arguments first, and how ValueOf finds the value given after a switch.
 */
using Xunit;

namespace PEClassic.Tests;

public class LaunchArgumentsTests
{
    [Fact]
    public void TheCommandLineWinsThenTheFirstKnownLineOfAKey()
    {
        // Only port, profile and tickrate come through: the port keeps the command line's 1, the
        // first profile line wins with its quotes taken off, and the comment, section, unknown
        // key, keyless, pairless and empty-valued lines add nothing.
        string[] file = ["# a comment", "[section]", "PORT=2", "profile = \"my name\"", "profile=other",
                         "unknown=5", "=x", "no pair", "latency=\"\"", "tickrate=30"];
        // The program name "game" stays at the front, and the file's values follow the command
        // line's in the order the file gives them.
        Assert.Equal(["game", "-port", "1", "-profile", "my name", "-tickrate", "30"],
            LaunchArguments.Merge(["game", "-port", "1"], file, "/g"));
    }

    [Fact]
    public void HostAndIdleAreSwitchesAndFoldersLieBesideTheFile()
    {
        Assert.Equal(["-host", "0.0.0.0", "-idle", "-clientdata", Path.GetFullPath("/g/data"), "-state", "/abs"],
            LaunchArguments.Merge([], ["host=0.0.0.0", "idle=yes", "clientdata=data", "state=/abs"], "/g"));
        // Both "on" and "yes" give the bare switch, and "no", "off" and any other word give
        // nothing.
        Assert.Equal(["-host"], LaunchArguments.Merge([], ["host=on", "idle=no"], "/g"));
        Assert.Empty(LaunchArguments.Merge([], ["host=off", "idle=sure"], "/g"));
        // A start mode on the command line leaves out the file's.
        Assert.Equal(["-connect", "a"], LaunchArguments.Merge(["-connect", "a"], ["host=yes", "connect=b"], "/g"));
    }

    [Fact]
    public void ValueOfTakesTheFirstSwitchFollowedByAValue()
    {
        // The first "-a" is followed by another switch, so the match goes on to "-A", which shows
        // that the name is matched without regard to case.
        Assert.Equal("y", LaunchArguments.ValueOf(["-a", "-b", "x", "-A", "y"], "-a"));
        // A switch at the very end has no value after it, so the result is null.
        Assert.Null(LaunchArguments.ValueOf(["x", "-a"], "-a"));
        Assert.Null(LaunchArguments.ValueOf(["-b", "x"], "-a"));
    }
}
