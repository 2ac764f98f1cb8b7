/*
 * Appends timestamped lines to a per-user log file in the local application data folder. The
 * constructor fixes the path once and deletes a log larger than 256 KiB. If the folder can't be
 * made, the path stays null and every Write does nothing. Write also swallows IO and access
 * errors, so logging never stops the launcher.
 */
using System;
using System.Globalization;
using System.IO;

namespace PEClassic.Launcher;

/// <summary>Optional current-user diagnostic log for launcher startup and updates.</summary>
internal sealed class LauncherLog
{
    private readonly string? _path;

    public LauncherLog()
    {
        try
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "PE Classic Launcher");
            Directory.CreateDirectory(directory);
            _path = Path.Combine(directory, "Launcher.log");

            FileInfo file = new(_path);
            if (file.Exists && file.Length > 262144)
                file.Delete();
        }
        catch (IOException)
        {
            _path = null;
        }
        catch (UnauthorizedAccessException)
        {
            _path = null;
        }
    }

    public void Write(string line)
    {
        if (_path == null)
            return;
        // Each line carries invariant-culture local time and the process id, so lines from several
        // launcher processes can be told apart.
        string text = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [" +
            $"{Environment.ProcessId.ToString(CultureInfo.InvariantCulture)}] {line}\n";
        try
        {
            File.AppendAllText(_path, text);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
