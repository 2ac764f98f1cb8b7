/*
 * Extracts a downloaded archive into a folder without blocking the caller, who polls Done and
 * reads Error. Zip archives are read on a background thread that copies only the entries under the
 * archive's root folder and rejects any unsafe relative path. Other archives are handed to an
 * external tar process that strips the first path component. Stop asks the thread to end between
 * entries, or kills the tar process, and then waits for the thread.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace PEClassic.Update
{
    // Unpacks a downloaded release into a folder in the background: a zip on a
    // thread of its own, any other archive through the system's tar.
    public sealed class UpdateUnpack
    {
        private readonly Thread _thread;
        private readonly UpdateProcess _tar;
        /// <summary>
        /// Written by the unzip thread and read by the caller, hence volatile; once true it stays
        /// true.
        /// </summary>
        private volatile bool _done;
        private volatile bool _stopping;
        private volatile string _error;

        public UpdateUnpack(string archive, string into, UpdatePlatformKind platform)
        {
            // The folder is created first, so both tar's `-C` and the zip copies have somewhere to
            // write.
            Directory.CreateDirectory(into);
            if (UpdatePlatforms.IsZip(platform))
            {
                _thread = new Thread(() => UnzipSafely(archive, into)) { IsBackground = true, Name = "PE Classic update unzip" };
                _thread.Start();
                return;
            }
            try
            {
                _tar = UpdateProcess.Start(platform, "tar", new[] { "-xzf", archive, "-C", into, "--strip-components=1" }, into);
            }
            catch (InvalidOperationException e)
            {
                // A failed start is reported through Error with Done already true, so a polling
                // caller sees it like any other failure.
                _error = e.Message;
                _done = true;
            }
        }

        public bool Done
        {
            get
            {
                // For tar, completion is found only when Done is read: a non-zero exit code
                // becomes the error, and zero leaves Error null.
                if (_tar != null && !_done && _tar.HasExited)
                {
                    if (_tar.ExitCode != 0) _error = "tar ended with " + _tar.ExitCode;
                    _done = true;
                }
                return _done;
            }
        }

        public string Error { get { return _error; } }

        public void Stop()
        {
            // The zip thread checks this flag only before each entry, so Join waits for the file
            // being copied to finish.
            _stopping = true;
            if (_tar != null)
            {
                _tar.Kill();
                _tar.Dispose();
            }
            _thread?.Join();
        }

        private void UnzipSafely(string archive, string into)
        {
            // Only I/O, bad-archive and access errors are caught and turned into Error, and
            // finally sets Done even when another exception leaves the thread.
            try { Unzip(archive, into); }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            { _error = e.Message; }
            finally { _done = true; }
        }

        // Only what lies under the archive's game folder is unpacked, each file
        // by its path below that folder.
        private void Unzip(string archive, string into)
        {
            string root = "PE Classic/";
            using (FileStream file = File.OpenRead(archive))
            using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (_stopping) return;
                    string name = entry.FullName.Replace('\\', '/');
                    // Entry names are normalised to forward slashes. Folder entries and anything
                    // outside the root folder, such as a file at the archive's top level, are
                    // skipped.
                    if (!name.StartsWith(root, StringComparison.Ordinal) || name.EndsWith("/", StringComparison.Ordinal)) continue;
                    string relative = name.Substring(root.Length);
                    // A path that IsSafeRelative refuses aborts the whole unpack and leaves the
                    // files already written in place.
                    if (!UpdateInstall.IsSafeRelative(relative))
                        throw new InvalidDataException("the download names a file outside the game: " + name);
                    string target = Path.Combine(into, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream from = entry.Open())
                    using (FileStream to = File.Create(target))
                        from.CopyTo(to);
                }
            }
        }
    }
}
