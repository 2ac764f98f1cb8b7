/*
 * Wraps a child process behind one start, poll, kill and dispose surface, choosing the mechanism
 * by platform: a Win32 process handle on Windows, a pid reaped with waitpid on Linux, and a
 * Process object elsewhere. Start fills only the fields its platform branch uses, and HasExited,
 * Kill and Dispose switch on the same platform value. HasExited polls without blocking and latches
 * the first exit it sees through Ended. On Windows and the Process path the arguments are quoted
 * into one command line; on Linux they go as a separate argv array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

namespace PEClassic.Update
{
    /// <summary>A running process the updater can start, wait for and kill.</summary>
    /// <remarks>
    /// On windows it is started with CreateProcess, on linux with posix_spawnp, and anywhere else
    /// through <see cref="Process"/>.
    /// </remarks>
    public sealed class UpdateProcess : IDisposable
    {
        private readonly UpdatePlatformKind _platform;
        /// <summary>
        /// _handle is set only on Windows, _pid on Windows and Linux, and _process only on the
        /// fallback path.
        /// </summary>
        private IntPtr _handle;
        private int _pid;
        private Process _process;
        /// <summary>
        /// Once Ended sets this, HasExited stops polling; on Linux that matters because a pid
        /// already reaped by waitpid cannot be waited on again.
        /// </summary>
        private bool _exited;

        private UpdateProcess(UpdatePlatformKind platform)
        {
            _platform = platform;
        }

        /// <summary>The process's exit code, meaningful once <see cref="HasExited"/> is set.</summary>
        public int ExitCode { get; private set; }

        /// <summary>Runs a program with its arguments quoted where they contain spaces or quotes.</summary>
        public static UpdateProcess Start(UpdatePlatformKind platform, string program, IList<string> arguments, string workingDirectory)
        {
            UpdateProcess started = new UpdateProcess(platform);
            switch (platform)
            {
                case UpdatePlatformKind.Windows:
                    started.StartOnWindows(program, arguments, workingDirectory);
                    break;
                case UpdatePlatformKind.Linux:
                    started.StartOnLinux(program, arguments, workingDirectory);
                    break;
                default:
                    // Any platform other than Windows and Linux goes through Process.
                    started.StartWithProcess(program, arguments, workingDirectory);
                    break;
            }
            return started;
        }

        //
        //  Windows: CreateProcess directly.
        //
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessW(
            string applicationName,
            StringBuilder commandLine,
            IntPtr processAttributes,
            IntPtr threadAttributes,
            bool inheritHandles,
            uint creationFlags,
            IntPtr environment,
            string currentDirectory,
            ref StartupInfo startupInfo,
            out ProcessInformation information);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        //
        //  Linux: posix_spawnp from the C library.
        //
        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int posix_spawnp(out int pid, IntPtr file, IntPtr fileActions, IntPtr attributes, IntPtr[] argv, IntPtr[] envp);

        [DllImport("libc.so.6")]
        private static extern int posix_spawn_file_actions_init(IntPtr fileActions);

        [DllImport("libc.so.6")]
        private static extern int posix_spawn_file_actions_addchdir_np(IntPtr fileActions, IntPtr path);

        [DllImport("libc.so.6")]
        private static extern int posix_spawn_file_actions_destroy(IntPtr fileActions);

        /// <summary>
        /// Called with WNOHANG, so it returns at once; a result equal to the pid means the child
        /// ended and has now been reaped.
        /// </summary>
        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int waitpid(int pid, out int status, int options);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// Polls on every read until an exit is seen, then keeps returning true without touching
        /// the process again.
        /// </summary>
        public bool HasExited
        {
            get
            {
                if (_exited) return true;
                switch (_platform)
                {
                    case UpdatePlatformKind.Windows:
                        uint code;
                        // Any code other than STILL_ACTIVE ends the process, and so does a failed
                        // call.
                        if (!GetExitCodeProcess(_handle, out code) || code != 259u) Ended(unchecked((int)code)); // 259 == STILL_ACTIVE
                        break;
                    case UpdatePlatformKind.Linux:
                        int status;
                        int result = waitpid(_pid, out status, 1); // WNOHANG
                        if (result == _pid || result < 0)
                            Ended((status & 127) == 0 ? (status >> 8) & 255 : 128 + (status & 127));
                        break;
                    default:
                        if (_process.HasExited) Ended(_process.ExitCode);
                        break;
                }
                return _exited;
            }
        }

        public void Kill()
        {
            // Nothing is sent once an exit has been seen. Kill does not wait either; a later
            // HasExited records the exit.
            if (HasExited) return;
            switch (_platform)
            {
                case UpdatePlatformKind.Windows:
                    TerminateProcess(_handle, 1u);
                    break;
                case UpdatePlatformKind.Linux:
                    kill(_pid, 9);
                    break;
                default:
                    _process.Kill();
                    break;
            }
        }

        public void Dispose()
        {
            // Only the process handle needs closing here, because the thread handle was closed
            // right after CreateProcessW; zeroing it makes a second Dispose do nothing.
            if (_handle != IntPtr.Zero)
            {
                CloseHandle(_handle);
                _handle = IntPtr.Zero;
            }
            _process?.Dispose();
            _process = null;
        }

        private void Ended(int code)
        {
            _exited = true;
            ExitCode = code;
        }

        //
        //  The command line is the program followed by every argument, each quoted as needed.
        //
        private void StartOnWindows(string program, IList<string> arguments, string workingDirectory)
        {
            // Example: program "C:\Games\My Game.exe" with argument -x gives the line "C:\Games\My
            // Game.exe" -x.
            StringBuilder commandLine = new StringBuilder(WindowsQuoted(program));
            foreach (string argument in arguments)
            {
                commandLine.Append(' ').Append(WindowsQuoted(argument));
            }

            StartupInfo startup = new StartupInfo();
            // Size must hold the structure's byte size, which is how CreateProcessW recognises the
            // structure.
            startup.Size = Marshal.SizeOf<StartupInfo>();

            ProcessInformation information;
            // No inherited handles, no creation flags and a null environment, so the child gets
            // this process's environment.
            if (!CreateProcessW(program, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0u, IntPtr.Zero, workingDirectory, ref startup, out information))
            {
                throw new InvalidOperationException(program + " could not be started: Windows error " + Marshal.GetLastWin32Error());
            }
            // The primary thread handle is never used, so it is closed at once; the process handle
            // is kept for polling, killing and Dispose.
            CloseHandle(information.Thread);
            _handle = information.Process;
            _pid = information.ProcessId;
        }

        // One argument, quoted according to the rules the windows process is documented to parse
        // (CommandLineToArgvW): backslashes only matter before a quote or at the end.
        public static string WindowsQuoted(string argument)
        {
            // An argument with no space, tab or quote passes unchanged; an empty one is still
            // quoted to "" so it is not lost.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return argument;
            StringBuilder quoted = new StringBuilder("\"");
            // Counts backslashes not yet written, because how many get written depends on what
            // follows them.
            int pending = 0;
            foreach (char c in argument)
            {
                if (c == '\\') { pending++; continue; }
                // Before a quote, the backslashes are doubled and one more escapes the quote;
                // before any other character they stay as they are. Example: a\"b becomes
                // "a\\\"b".
                quoted.Append('\\', c == '"' ? (pending * 2) + 1 : pending);
                pending = 0;
                quoted.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: my dir\
            // becomes "my dir\\".
            quoted.Append('\\', pending * 2).Append('"');
            return quoted.ToString();
        }

        //
        //  Spawned with posix_spawnp, handing it the program, its arguments, this process's
        //  environment and the folder to start in.
        //
        private void StartOnLinux(string program, IList<string> arguments, string workingDirectory)
        {
            // The program and its arguments as NUL-terminated C strings the kernel can copy.
            List<IntPtr> owned = new List<IntPtr>();
            IntPtr actions = IntPtr.Zero;
            // Every block from Utf8 is recorded in owned and freed in finally, whether spawning
            // succeeds or throws; the strings are needed only during the call.
            try
            {
                IntPtr executable = Utf8(program, owned);
                // Two extra slots: argv[0] is the program itself, and the last entry stays
                // IntPtr.Zero as the terminating null the C interface expects.
                IntPtr[] argv = new IntPtr[arguments.Count + 2];
                argv[0] = executable;
                for (int i = 0; i < arguments.Count; ++i) argv[i + 1] = Utf8(arguments[i], owned);

                // posix_spawnp takes its environment from the caller.
                List<IntPtr> variables = new List<IntPtr>();
                // Each variable becomes one KEY=value string, and the list ends with a null
                // pointer just like argv.
                foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
                {
                    variables.Add(Utf8(variable.Key + "=" + variable.Value, owned));
                }
                variables.Add(IntPtr.Zero);

                // The one file action changes into the working directory, as the other platforms
                // start there; without one, the child starts in this process's current directory.
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    actions = Marshal.AllocHGlobal(80);   // sizeof(posix_spawn_file_actions_t) in glibc
                    owned.Add(actions);
                    posix_spawn_file_actions_init(actions);
                    posix_spawn_file_actions_addchdir_np(actions, Utf8(workingDirectory, owned));
                }

                // Null attributes keep the defaults. posix_spawnp returns its error number
                // directly, which is why result, not the last error, is reported.
                int result = posix_spawnp(out int spawned, executable, actions, IntPtr.Zero, argv, variables.ToArray());
                if (result != 0)
                {
                    throw new InvalidOperationException(program + " could not be started: error " + result);
                }
                _pid = spawned;
            }
            finally
            {
                if (actions != IntPtr.Zero) posix_spawn_file_actions_destroy(actions);
                foreach (IntPtr one in owned) Marshal.FreeHGlobal(one);
            }
        }

        private static IntPtr Utf8(string text, List<IntPtr> owned)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // One extra byte for the terminating NUL written just below.
            IntPtr memory = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, memory, bytes.Length);
            Marshal.WriteByte(memory, bytes.Length, 0);
            owned.Add(memory);
            return memory;
        }

        //
        //  Arguments are quoted so that .NET's own parsing gets each one back intact, Windows included.
        //
        private void StartWithProcess(string program, IList<string> arguments, string workingDirectory)
        {
            StringBuilder argumentsLine = new StringBuilder();
            foreach (string argument in arguments)
            {
                if (argumentsLine.Length > 0) argumentsLine.Append(' ');
                argumentsLine.Append(WindowsQuoted(argument));
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(program, argumentsLine.ToString());
            // The program is started directly, not through the shell, which is also what makes
            // WorkingDirectory apply as given.
            startInfo.UseShellExecute = false;
            // A null working directory becomes empty, which Process takes as this process's
            // current directory.
            startInfo.WorkingDirectory = workingDirectory ?? string.Empty;

            _process = Process.Start(startInfo);
            if (_process == null)
            {
                throw new InvalidOperationException(program + " could not be started");
            }
        }

        /// <summary>
        /// Field order and widths follow the Win32 STARTUPINFOW layout; only Size is ever set, and
        /// every other field stays zero so the defaults apply.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int Size;
            public IntPtr Reserved;
            public IntPtr Desktop;
            public IntPtr Title;
            public int X;
            public int Y;
            public int Width;
            public int Height;
            public int CountCharsX;
            public int CountCharsY;
            public int FillAttribute;
            public int Flags;
            public short ShowWindow;
            public short Reserved2Size;
            public IntPtr Reserved2;
            public IntPtr StdInput;
            public IntPtr StdOutput;
            public IntPtr StdError;
        }

        /// <summary>
        /// Filled in by CreateProcessW with the new process's and thread's handles and ids.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessInformation
        {
            public IntPtr Process;
            public IntPtr Thread;
            public int ProcessId;
            public int ThreadId;
        }
    }
}
