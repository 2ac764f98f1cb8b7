/*
 * Loads the whole reference graph up front with a depth-first walk. It seeds a stack with the
 * assemblies already in the domain, pops each one, and loads every referenced assembly whose
 * simple name it has not seen yet. Names are compared case-insensitively and by simple name only,
 * so two versions of one name count once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace PEClassic.Launcher
{
    /// <summary>Gets the assemblies the application references loaded.</summary>
    /// <remarks>
    /// Walks the references of every assembly already loaded, loading each one not loaded yet, and
    /// skips any that cannot be found or loaded.
    /// </remarks>
    internal static class LauncherAssemblies
    {
        /// <summary>Forces every referenced assembly to load, and returns how many of them did.</summary>
        [UnconditionalSuppressMessage("Trimming", "IL2026",
            Justification = "A reference the trimmer removes is to an assembly nothing uses, which need not be loaded.")]
        public static int LoadAll()
        {
            // The assemblies already loaded, so that only the ones that are still missing are requested.
            HashSet<string> loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Stack<Assembly> pending = new Stack<Assembly>();
            foreach (Assembly one in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded.Add(one.GetName().Name ?? string.Empty)) pending.Push(one);
            }

            // The count starts with the assemblies already loaded and grows by one per successful
            // load, so 30 loaded plus 4 new loads returns 34.
            int all = pending.Count;
            while (pending.Count > 0)
            {
                foreach (AssemblyName reference in pending.Pop().GetReferencedAssemblies())
                {
                    // A name is marked as seen before its load is tried, so a reference that fails
                    // to load is never tried again.
                    if (!loaded.Add(reference.Name ?? string.Empty)) continue;
                    try
                    {
                        pending.Push(Assembly.Load(reference));
                        ++all;
                    }
                    catch (Exception error) when (error is FileNotFoundException || error is FileLoadException || error is BadImageFormatException)
                    {
                        // Not available; whatever needs it reports the failure where it is used.
                    }
                }
            }
            return all;
        }
    }
}
