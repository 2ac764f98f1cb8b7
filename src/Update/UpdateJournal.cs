/*
 * Records a file swap so it can be saved as JSON and read back later. The record holds where the
 * swap came from and went to, its state, the process, whether the launcher started it, and one
 * step per file with flags for its old and new copies. FromJson fills in defaults for missing
 * fields and keeps only the steps whose path IsSafeRelative accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace PEClassic.Update
{
    // A record of a swap in progress: where it came from and went to, how far it
    // got, its steps, the process behind it and whether the launcher started it.
    public sealed class UpdateJournal
    {
        public string From = string.Empty;
        public string To = string.Empty;
        public string State = "swapping";
        public readonly List<UpdateSwapStep> Steps = new List<UpdateSwapStep>();
        public int Process;
        public bool ByLauncher;

        public string ToJson()
        {
            JArray steps = new JArray();
            foreach (UpdateSwapStep step in Steps)
                steps.Add(new JObject { ["path"] = step.Path, ["old"] = step.Old, ["new"] = step.New });
            return new JObject { ["from"] = From, ["to"] = To, ["state"] = State,
                ["process"] = Process, ["launcher"] = ByLauncher, ["steps"] = steps }.ToString();
        }

        public static UpdateJournal FromJson(string text)
        {
            // JObject.Parse throws on text that is not a JSON object; only the field reads below
            // fall back to defaults.
            JObject root = JObject.Parse(text);
            UpdateJournal journal = new UpdateJournal
            {
                From = (string)root["from"] ?? string.Empty,
                To = (string)root["to"] ?? string.Empty,
                State = (string)root["state"] ?? "swapping",
                Process = (int?)root["process"] ?? 0,
                ByLauncher = (bool?)root["launcher"] ?? false
            };
            if (root["steps"] is JArray steps)
                foreach (JToken step in steps)
                {
                    // A missing path reads as empty and is then kept only if IsSafeRelative
                    // accepts it.
                    string path = (string)step["path"] ?? string.Empty;
                    if (UpdateInstall.IsSafeRelative(path))   // only paths inside the folder are kept
                        journal.Steps.Add(new UpdateSwapStep { Path = path, Old = (bool?)step["old"] ?? false, New = (bool?)step["new"] ?? false });
                }
            return journal;
        }
    }

    public sealed class UpdateSwapStep
    {
        public string Path = string.Empty;
        public bool Old, New;
    }

    // A file the swap could not finish; InUse tells whether another process held it.
    public sealed class UpdateFileException : IOException
    {
        /// <summary>
        /// The path doubles as the exception's message, which is passed to the IOException base.
        /// </summary>
        public UpdateFileException(string path, bool inUse, Exception inner) : base(path, inner)
        { Path = path; InUse = inUse; }

        public string Path { get; }
        public bool InUse { get; }
    }
}
