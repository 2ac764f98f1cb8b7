/*
 * Installs a staged release into a game folder as a reversible swap. Swap groups the staged files
 * and the installed manifest into units. It moves obsolete and occupied units aside to .old names,
 * moves the staged units in with the executable unit last, and rewrites a JSON journal after every
 * step. RollBack walks that journal backwards to put the .old copies back, while Commit deletes
 * them and then the whole working folder. Read, Write and RollBack share one journal path, and
 * Move waits out in-use errors for a bounded time so a game that is still exiting does not fail
 * the update at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Newtonsoft.Json;

namespace PEClassic.Update
{
    /// <summary>Puts a downloaded release into the game folder, moving the old files aside as it goes.</summary>
    /// <remarks>
    /// The release waits in <see cref="StagedFolder"/>. <see cref="Swap"/> moves the files in the way
    /// to the side and puts the staged release in their place, recording every step in a journal.
    /// <see cref="Commit"/> or <see cref="RollBack"/> then removes the sidings or undoes the swap.
    /// </remarks>
    [SuppressMessage("Design", "CA1031",
        Justification = "These errors are caught and shown on the launcher's own UI thread; one unexpected throw would leave it spinning forever, unable to start the game.")]
    public static class UpdateInstall
    {
        /// <summary>
        /// Release paths that belong to the player. Swap never sets these aside as obsolete and
        /// only writes them when they are missing, so an existing copy survives every update. The
        /// match is ordinal and whole, so only a unit with exactly this name counts.
        /// </summary>
        private static readonly string[] PlayersOwn = { "PE Classic.ini" };

        /// <summary>
        /// How long Move keeps retrying a move that fails with an in-use error before letting it
        /// through; with its 250 ms pause that is about 40 attempts.
        /// </summary>
        private static readonly TimeSpan BusyWait = TimeSpan.FromSeconds(10);

        /// <summary>The folder the update works in.</summary>
        public static string UpdateFolder(string game)
        {
            // Staged files, journal and temporary journal all live under this folder, so
            // DeleteLeftovers clears every one of them with a single recursive delete.
            return Path.Combine(game, "PE Classic.update");
        }

        /// <summary>Where the staged release waits.</summary>
        public static string StagedFolder(string game)
        {
            return Path.Combine(UpdateFolder(game), "staged");
        }

        private static string JournalPath(string game)
        {
            // Read, Write and RollBack all use this one path; Write's temporary copy sits beside
            // it with a .tmp suffix.
            return Path.Combine(UpdateFolder(game), "swap.json");
        }

        /// <summary>Whether this is a path we will write under the game folder at all.</summary>
        /// <remarks>
        /// The manifest comes off the network, so nothing in it may name a file outside the game
        /// folder: no rooted path, no drive, no empty part, no "." and no walking up with "..".
        /// </remarks>
        public static bool IsSafeRelative(string path)
        {
            // An empty path is refused here, so no caller ever gets the game folder itself as a
            // unit.
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.StartsWith("/", StringComparison.Ordinal))
                return false;

            // Both separators split the path, so a backslash form such as a\..\b is caught too.
            // Example: "data/./x" fails on ".", "a//b" fails on its empty middle part, and
            // "data/x.bin" passes.
            string[] parts = path.Split('/', '\\');
            for (int i = 0; i < parts.Length; ++i)
            {
                if (parts[i].Length == 0 || parts[i] == "." || parts[i] == "..") return false;
            }
            return true;
        }

        /// <summary>The units a release is made of, checked to be safe to write.</summary>
        /// <remarks>
        /// A mac game is a folder, <c>PE Classic.app</c> and its contents with it, so every file inside
        /// a <c>.app</c> folder counts as that folder: it always goes and comes back as a whole.
        /// </remarks>
        public static List<string> Units(IEnumerable<string> files)
        {
            // Results keep the first-seen order of the input, and the set drops repeats, so many
            // files inside one app folder give just one unit.
            List<string> units = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string raw in files)
            {
                // Forward slashes make unit strings comparable with manifest entries and with
                // FilesUnder output, which use the same form.
                string path = raw.Replace('\\', '/');
                // An unsafe entry is dropped on its own; it does not fail the whole list.
                if (!IsSafeRelative(path)) continue;
                // Example: "Game.app/Contents/MacOS/x" and "Game.app/Contents/Info.plist" both
                // become "Game.app", while "data/a.bin" stays itself.
                string unit = AppHolding(path) ?? path;
                if (seen.Add(unit)) units.Add(unit);
            }
            return units;
        }

        /// <summary>The app folder this file is part of, if it is part of one.</summary>
        private static string? AppHolding(string relative)
        {
            // Each prefix that ends just before a slash is tried, shortest first, so the outermost
            // .app folder wins: "A.app/B.app/c" gives "A.app". A path whose last part ends in .app
            // is not matched, since only prefixes before a slash are tested. The loop ends when
            // IndexOf returns -1.
            for (int i = relative.IndexOf('/'); i > 0; i = relative.IndexOf('/', i + 1))
            {
                if (relative.Substring(0, i).EndsWith(".app", StringComparison.Ordinal))
                    return relative.Substring(0, i);
            }
            return null;
        }

        /// <summary>Every file in a folder as its release path (forward slashes), ordinally sorted.</summary>
        public static List<string> FilesUnder(string folder)
        {
            List<string> files = new List<string>();
            if (!Directory.Exists(folder)) return files;
            // The trailing separator is trimmed so the Substring below drops exactly one separator
            // after the root. Example: folder "/g/staged/" and file "/g/staged/data/a.bin" give
            // "data/a.bin".
            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Only files are listed, so an empty folder in the staged release never becomes a
            // unit.
            foreach (string file in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
            {
                files.Add(file.Substring(full.Length + 1).Replace('\\', '/'));
            }
            // Ordinal sorting makes the order independent of culture and of how the file system
            // enumerates; Swap installs in this order, except that the executable unit goes last.
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        /// <summary>The files the current release consists of, as it last installed itself.</summary>
        public static List<string> InstalledFiles(string game)
        {
            List<string> files = new List<string>();
            // One relative path per line. A "/release …" line starts with a slash, so
            // IsSafeRelative drops it here, and blank lines fail on their empty part.
            string manifest = Path.Combine(game, "PE Classic.files");
            // With no manifest the list is empty, so Swap sets nothing aside as obsolete.
            if (!File.Exists(manifest)) return files;
            foreach (string line in File.ReadAllLines(manifest))
            {
                string relative = line.Trim().Replace('\\', '/');
                if (IsSafeRelative(relative)) files.Add(relative);
            }
            return files;
        }

        /// <summary>
        /// Swaps the staged release in, set-aside copies and all, and records every step.
        /// </summary>
        /// <remarks>
        /// Every unit the current release has that the new one does not (and is not one of the
        /// player's own) is set aside first, so a release that stops shipping a file does not leave
        /// it behind; then the staged units go in their place. The player's own files are only
        /// written when they do not exist yet.
        ///
        /// The executable unit goes last, after every other staged unit is in place. If any step
        /// fails the swap is rolled back; a file error is reported as an
        /// <see cref="UpdateFileException"/>, telling whether the file was in use (<see cref="IsInUse"/>).
        /// </remarks>
        public static UpdateJournal Swap(string game, string staged, string from, string to, string executableUnit, int process, bool byLauncher = false)
        {
            // The staged folder decides what goes in; its files are grouped into units so an app
            // folder moves as one directory.
            List<string> toInstall = Units(FilesUnder(staged));
            HashSet<string> installing = new HashSet<string>(toInstall, StringComparer.Ordinal);
            UpdateJournal journal = new UpdateJournal { From = from, To = to, Process = process, ByLauncher = byLauncher };
            // The journal is on disk before the first file moves, so a crash at any later point
            // leaves a record RollBack can work from, even one with no steps yet.
            Write(game, journal);

            // Holds the unit in progress so the thrown UpdateFileException can name it. It stays
            // null until the first unit is touched, and an error before then is rethrown
            // unchanged.
            string? unit = null;
            try
            {
                foreach (string installed in Units(InstalledFiles(game)))
                {
                    // Skips three kinds of unit: those the new release replaces anyway (the second
                    // loop handles them), the player's files, and units already gone from disk, so
                    // a stale manifest entry does not fail the swap.
                    if (installing.Contains(installed) || IsPlayersOwn(installed) || !Exists(Path.Combine(game, installed))) continue;
                    unit = installed;
                    SetAside(game, installed);
                    // Old without New tells RollBack to move the .old copy back and do nothing
                    // else.
                    journal.Steps.Add(new UpdateSwapStep { Path = installed, Old = true });
                    Write(game, journal);
                }

                // Example: staged units [a.dll, Game.exe, z.dat] with executable unit Game.exe
                // give the order [a.dll, z.dat, Game.exe]. If the staged release lacks the
                // executable unit, nothing is added for it.
                List<string> order = new List<string>(toInstall.Count);
                foreach (string unitFile in toInstall)
                {
                    if (unitFile != executableUnit) order.Add(unitFile);
                }
                if (installing.Contains(executableUnit)) order.Add(executableUnit);

                foreach (string one in order)
                {
                    string destination = Path.Combine(game, one);
                    // An existing player file is neither set aside nor overwritten; a missing one
                    // is installed like any other unit.
                    if (IsPlayersOwn(one) && Exists(destination)) continue;
                    unit = one;
                    UpdateSwapStep step = new UpdateSwapStep { Path = one };
                    // The step is journalled as Old before the new copy moves in, so if the next
                    // Move fails, RollBack still restores the previous unit.
                    if (Exists(destination))
                    {
                        SetAside(game, one);
                        step.Old = true;
                        journal.Steps.Add(step);
                        Write(game, journal);
                    }
                    string? directory = Path.GetDirectoryName(destination);
                    // Creates any parent folders a new unit needs; if the swap is rolled back,
                    // RemoveEmptyFolders deletes them again once they are empty.
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    Move(Path.Combine(staged, one), destination);
                    // New is set only after the move succeeded, so RollBack never deletes a
                    // destination this step did not fill. An Old step is already in the list and
                    // just gains New; a fresh step is added only now.
                    step.New = true;
                    if (!step.Old) journal.Steps.Add(step);
                    Write(game, journal);
                }

                // The final state is written before returning, so the journal on disk records that
                // every step completed.
                journal.State = "swapped";
                Write(game, journal);
                return journal;
            }
            catch (Exception error)
                when (unit != null && (error is IOException || error is UnauthorizedAccessException)
                    && !(error is UpdateFileException))
            {
                // File-system errors after the first unit started become an UpdateFileException
                // carrying that unit and the in-use verdict; the journal is undone first, so the
                // folder is restored before the caller hears of it.
                RollBack(game, journal);
                throw new UpdateFileException(unit, IsInUse(error), error);
            }
            catch
            {
                // Any other failure is rolled back as well and rethrown unchanged with its
                // original stack.
                RollBack(game, journal);
                throw;
            }
        }

        /// <summary>Whether the error is the way windows refuses to overwrite or move a file something is running from.</summary>
        /// <remarks>
        /// Windows reports a sharing violation (0x80070020) or a lock violation (0x80070021).
        /// </remarks>
        public static bool IsInUse(Exception error)
        {
            // Comparing HResult, not the message, keeps the test independent of the system's
            // language. Any other IOException, and any other exception type, gives false.
            return error is IOException
                && (error.HResult == unchecked((int)0x80070020) || error.HResult == unchecked((int)0x80070021));
        }

        /// <summary>Takes a release that never finished installing back out again.</summary>
        public static void RollBack(string game, UpdateJournal journal)
        {
            // Steps are undone newest first, the reverse of Swap, so a replaced unit has its new
            // copy removed before its .old copy moves back.
            for (int i = journal.Steps.Count - 1; i >= 0; --i)
            {
                UpdateSwapStep step = journal.Steps[i];
                string path = Path.Combine(game, step.Path);
                // Remove falls back to renaming a locked file to .failed, which still frees the
                // path for the .old copy.
                if (step.New && Exists(path))
                {
                    Remove(path);
                    RemoveEmptyFolders(game, path);
                }
                string set = path + ".old";
                // The .old copy returns only when the path is free; if something still occupies
                // it, the .old copy stays where it is.
                if (step.Old && Exists(set) && !Exists(path)) Move(set, path);
            }
            string journalFile = JournalPath(game);
            // The journal is deleted only after every step is undone; if an undo throws, the
            // journal stays on disk for another attempt.
            if (File.Exists(journalFile)) File.Delete(journalFile);
        }

        /// <summary>Deletes the files that were set aside, once the game that needed them is gone.</summary>
        /// <remarks>
        /// A set-aside file that cannot be deleted yet makes this return false and leaves the working
        /// folder for a later run; the new release is already in place either way.
        /// </remarks>
        public static bool Commit(string game, UpdateJournal journal)
        {
            // Every step is tried even after one fails, so as many .old copies as possible go on
            // this run.
            bool committed = true;
            foreach (UpdateSwapStep step in journal.Steps)
            {
                string set = Path.Combine(game, step.Path) + ".old";
                // Steps without Old, and steps whose .old copy an earlier Commit already deleted,
                // are skipped, so Commit can run again with the same journal.
                if (!step.Old || !Exists(set)) continue;
                try
                {
                    Delete(set);
                    // Folders left empty by deleting an obsolete unit's .old copy go too.
                    RemoveEmptyFolders(game, set);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    committed = false;
                }
            }
            // Leftovers are removed only once every .old copy is gone, so the journal survives to
            // drive a later attempt.
            if (!committed) return false;

            DeleteLeftovers(game);
            return true;
        }

        /// <summary>
        /// Reads the version and protocol the files in this folder belong to, as the release itself
        /// wrote them (its <c>PE Classic.files</c>).
        /// </summary>
        public static bool TryReadRelease(string game, out string version, out int protocol)
        {
            // The outputs are set first, so every false return carries an empty version and
            // protocol 0.
            version = string.Empty;
            protocol = 0;

            string manifest = Path.Combine(game, "PE Classic.files");
            if (!File.Exists(manifest)) return false;
            foreach (string line in File.ReadAllLines(manifest))
            {
                string text = line.Trim();
                // Only the first /release line counts; whatever it holds, the method returns at
                // once.
                if (!text.StartsWith("/release ", StringComparison.Ordinal)) continue;
                // "/release <version> <protocol>", exactly two fields after the word itself.
                string[] parts = text.Substring("/release ".Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // NumberStyles.None allows digits only, with no sign, spaces or separators, and
                // overflow fails too. Example: "/release 1.4.2 7" gives version "1.4.2" and
                // protocol 7, while "/release 1.4.2" or "/release 1.4.2 +7" returns false.
                if (parts.Length != 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out protocol)) return false;
                version = parts[0];
                return true;
            }
            return false;
        }

        /// <summary>The journal as it is on disk, or nothing if there is none or it cannot be read.</summary>
        [SuppressMessage("Design", "CA1031",
            Justification = "A journal that will not read is left where it is, and the relaunch refuses to run until someone moves it.")]
        public static UpdateJournal? Read(string game)
        {
            string file = JournalPath(game);
            // Existence is checked again on every pass, so a journal removed while this waits ends
            // in null.
            for (int attempt = 1; File.Exists(file); ++attempt)
            {
                try
                {
                    return UpdateJournal.FromJson(File.ReadAllText(file));
                }
                catch (FileNotFoundException)
                {
                    // Gone between the check and the reading: no update left to continue.
                    return null;
                }
                catch (IOException) when (attempt < 20)
                {
                    // Up to 19 IOExceptions are waited out 50 ms apart, about a second in all. The
                    // 20th falls to the next filter and gives null.
                    Thread.Sleep(50);
                }
                catch (Exception error) when (error is IOException || error is JsonException)
                {
                    // An unreadable journal, or one that is not valid JSON, gives null, the same
                    // result as no journal at all.
                    return null;
                }
            }
            return null;
        }

        /// <summary>Writes the journal durably enough to tell the truth after a crash mid-swap.</summary>
        public static void Write(string game, UpdateJournal journal)
        {
            // Creating the folder lets Write work even after the working folder was removed.
            Directory.CreateDirectory(UpdateFolder(game));
            string file = JournalPath(game);
            // The new contents go to the temporary file and only then replace the journal, so a
            // crash while writing damages only the temporary copy.
            string temp = file + ".tmp";
            for (int attempt = 1;; ++attempt)
            {
                try
                {
                    File.WriteAllText(temp, journal.ToJson());
                    if (File.Exists(file))
                    {
                        // File.Replace needs an existing destination, hence File.Move for the very
                        // first write; the null backup name means no backup copy is kept.
                        File.Replace(temp, file, null);
                    }
                    else
                    {
                        File.Move(temp, file);
                    }
                    break;
                }
                // Something else has the journal open; try again shortly.
                catch (IOException) when (attempt < 20)
                {
                    // After 19 retries, the 20th IOException propagates to the caller.
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>Removes the working folder (staged files, journal and any leftovers).</summary>
        public static void DeleteLeftovers(string game)
        {
            string folder = UpdateFolder(game);
            // Recursive, so staged files, journal and any temporary copy all go in one call.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private static bool IsPlayersOwn(string unit)
        {
            return Array.IndexOf(PlayersOwn, unit) >= 0;
        }

        /// <summary>Removes folders emptied by a deletion, up to but not including the game folder.</summary>
        private static void RemoveEmptyFolders(string game, string path)
        {
            // Both paths are made full and trimmed so the length and prefix tests compare like
            // with like. Example: game "/g" and path "/g/data/sub/a.bin" remove /g/data/sub if it
            // is empty, then /g/data if that is now empty, and stop at /g.
            string root = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // The walk stops at the first folder that still has entries, is the game folder
            // itself, or lies outside it.
            while (!string.IsNullOrEmpty(folder) && folder.Length > root.Length
                && folder.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
            {
                Directory.Delete(folder);
                folder = Path.GetDirectoryName(folder);
            }
        }

        private static bool Exists(string path)
        {
            // A unit can be a file or a whole app folder, so existence checks accept either.
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// Moves a unit aside to its <c>.old</c> name, so that a failed swap can be taken back out again.
        /// </summary>
        private static void SetAside(string game, string unit)
        {
            // The .old copy sits beside the unit under the same name plus a suffix; RollBack and
            // Commit rebuild it the same way.
            string path = Path.Combine(game, unit);
            string set = path + ".old";
            // A leftover from an earlier failed attempt is replaced, not the reason this one fails.
            if (Exists(set)) Delete(set);
            Move(path, set);
        }

        /// <summary>
        /// Moves a file or folder, waiting a while for anything that has it in use rather than
        /// failing the first time.
        /// </summary>
        [SuppressMessage("Design", "CA1031",
            Justification = "Only waited out when the thing in the way really is the running game.")]
        private static void Move(string from, string to)
        {
            // The deadline is set once per call, so all retries of one move share the BusyWait
            // budget.
            DateTime deadline = DateTime.UtcNow + BusyWait;
            while (true)
            {
                try
                {
                    // App units are folders and need Directory.Move. File.Move with two arguments
                    // never overwrites, which is why SetAside and Remove clear the target name
                    // first.
                    if (Directory.Exists(from))
                        Directory.Move(from, to);
                    else
                        File.Move(from, to);
                    break;
                }
                catch (IOException error) when (IsInUse(error) && DateTime.UtcNow < deadline)
                {
                    // Only in-use errors are retried; any other IOException, or an in-use one
                    // after the deadline, leaves at once.
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>Deletes a file or a folder of files.</summary>
        private static void Delete(string path)
        {
            // Folders are deleted recursively, since an app unit holds the whole bundle.
            if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
        }

        /// <summary>
        /// Deletes a file or folder, freeing the path. If that cannot be done it is moved aside to its
        /// <c>.failed</c> name instead, replacing any earlier one there.
        /// </summary>
        [SuppressMessage("Design", "CA1031",
            Justification = "Removal failing because the old build is still running is expected, and then the file is moved out of the way instead.")]
        private static void Remove(string path)
        {
            try
            {
                Delete(path);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // The .failed name frees the path all the same; if this Move fails too, its
                // exception reaches the caller.
                string blocking = path + ".failed";
                if (Exists(blocking)) Delete(blocking);
                Move(path, blocking);
            }
        }
    }

    /// <summary>Where the game's files are for each platform.</summary>
    public static class UpdatePlatforms
    {
        /// <summary>The game's executable, relative to the game folder.</summary>
        public static string Executable(UpdatePlatformKind platform)
        {
            switch (platform)
            {
                case UpdatePlatformKind.Windows: return "PE Classic.exe";
                case UpdatePlatformKind.Linux: return "PE Classic.x86_64";
                // Any platform value other than Windows and Linux is treated as mac.
                default: return "PE Classic.app/Contents/MacOS/PE Classic";
            }
        }

        /// <summary>The game proper, directly under the installation.</summary>
        public static string GameProgram(string install, UpdatePlatformKind platform)
        {
            // The executable sits under a Game subfolder of the installation.
            return Path.Combine(install, "Game", Executable(platform));
        }

        /// <summary>The unit of a release the executable belongs to: the whole app folder on mac.</summary>
        public static string ExecutableUnit(UpdatePlatformKind platform)
        {
            // This matches the unit Units produces for every file inside the app folder, so Swap
            // can find it and install it last.
            return platform == UpdatePlatformKind.Mac ? "PE Classic.app" : Executable(platform);
        }

        /// <summary>
        /// Whether the release for this platform is shipped as a zip; only windows is.
        /// </summary>
        public static bool IsZip(UpdatePlatformKind platform)
        {
            return platform == UpdatePlatformKind.Windows;
        }
    }
}
