/*
 * Builds the final argument list by starting from the command line and appending switches read
 * from settings-file lines that the command line does not already give. Each line goes through
 * TryRead, which trims it, strips quotes and keeps only known keys. Merge then turns the key into
 * a `-key` switch and chooses, by key, how its value is appended. Contains matches switches
 * without regard to case, and ValueOf later reads a switch's value back out of the merged list.
 */
using System.Collections.Generic;
using System.IO;

namespace PEClassic
{
    // A server or client started alone is given its settings through a small file
    // beside the game, one `name=value` line each, mapped onto the same switches a
    // command line would use. A COMMAND LINE switch always wins.
    public static class LaunchArguments
    {
        /// <summary>
        /// The only names a settings file may set; a line with any other key is dropped by TryRead.
        /// Keys are compared after lowering, so these must stay lower case.
        /// </summary>
        static readonly string[] Keys = { "clientdata", "host", "connect", "profile", "latency",
                                          "idle", "port", "state", "admins", "contributors", "tickrate", "certificate", "privatekey",
                                          "update", "updateurl" };
        /// <summary>
        /// Merge reads index 0 and 1 directly, so the two modes must keep these positions.
        /// </summary>
        static readonly string[] StartMode = { "-host", "-connect" };

        public static string[] Merge(string[] commandLine, string[] fileLines, string fileFolder)
        {
            // The command line is copied first, so its switches always come before any taken from
            // the file and are never removed.
            List<string> result = new List<string>(commandLine);
            // `-host` and `-connect` are two ways of starting the game: once the command
            // line names one of them, a settings file's start mode is ignored.
            bool startModeChosen = Contains(commandLine, StartMode[0]) || Contains(commandLine, StartMode[1]);
            foreach (string raw in fileLines)
            {
                string key, value;
                if (!TryRead(raw, out key, out value)) continue;

                string argument = "-" + key;
                if (Contains(commandLine, argument)) continue;                       // stated already
                if (startModeChosen && Array.IndexOf(StartMode, argument) >= 0) continue;
                // The first line for a key wins: a later line with the same key, such as a second
                // `port=`, finds `-port` already in the result and is skipped.
                if (Contains(result, argument)) continue;                            // given twice here

                // `host` doubles as the host switch's own optional address: a bare address
                // is not a switch, and `-host 0.0.0.0` starts a host exactly as on a
                // command line. Yes/no values only decide whether the switch is on at all.
                if (key == "host")
                {
                    string mode = value.ToLowerInvariant();
                    if (mode == "no" || mode == "false" || mode == "off" || mode == "0") continue;
                    result.Add(argument);
                    if (mode != "yes" && mode != "true" && mode != "on") result.Add(value);
                    continue;
                }

                if (key == "idle")
                {
                    // `idle` is a bare switch: any value other than yes, true or on, a typo
                    // included, leaves it off, and no value is ever added after it.
                    string mode = value.ToLowerInvariant();
                    if (mode != "yes" && mode != "true" && mode != "on") continue;   // "no" is simply off
                    result.Add(argument);
                    continue;
                }

                // A relative folder is beside the settings file, not beside the launcher.
                if ((key == "clientdata" || key == "state") && !string.IsNullOrEmpty(fileFolder) && !Path.IsPathRooted(value))
                    value = Path.GetFullPath(Path.Combine(fileFolder, value));

                // Every other known key becomes a switch followed by its value; `port=7777` adds
                // `-port` and then `7777`.
                result.Add(argument);
                result.Add(value);
            }
            return result.ToArray();
        }

        // `name = value`, `value` optionally quoted. Blank lines, lines starting with
        // ; or # or [, and keys the launcher does not know are all simply passed over.
        static bool TryRead(string raw, out string key, out string value)
        {
            // Both outs are set first, so every early false return leaves them defined.
            key = null; value = null;
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') return false;
            int at = line.IndexOf('=');
            // A line with no `=` gives -1 and a leading `=` gives 0; both mean a line without a
            // key.
            if (at <= 0) return false;
            key = line.Substring(0, at).Trim().ToLowerInvariant();
            value = line.Substring(at + 1).Trim();
            // Only a pair of quotes at both ends is removed, and the inside is trimmed again, so
            // `""` becomes empty and the line is dropped below.
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                value = value.Substring(1, value.Length - 2).Trim();
            return value.Length > 0
                && Array.IndexOf(Keys, key) >= 0;
        }

        public static string ValueOf(IList<string> arguments, string argument)
        {
            // Returns the word after the first case-insensitive match whose next word does not
            // start with `-`; otherwise the search goes on to any later occurrence. A switch in
            // last place, or one that is absent, gives null.
            for (int i = 0; i + 1 < arguments.Count; i++)
                if (string.Equals(arguments[i], argument, StringComparison.OrdinalIgnoreCase)
                    && !arguments[i + 1].StartsWith("-", StringComparison.Ordinal))
                    return arguments[i + 1];
            return null;
        }

        static bool Contains(IList<string> arguments, string argument)
        {
            for (int i = 0; i < arguments.Count; i++)
                if (string.Equals(arguments[i], argument, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
