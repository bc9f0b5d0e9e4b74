/*
 * Builds file paths under a GarlaNia folder in the machine-wide application data directory, for
 * node state, account status and optional configuration.
 */
using System;
using System.IO;

namespace GarlaNia.Core;

public static class NodePaths
{
    /// <summary>
    /// Recomputed on each access rather than cached.
    /// </summary>
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarlaNia");
    public static string StateFile => Path.Combine(DataDirectory, "node.json");
    /// <summary>Account summary file.</summary>
    public static string StatusFile => Path.Combine(DataDirectory, "status.json");
    /// <summary>Optional install-time overrides; currently only `apiBaseUrl`.</summary>
    public static string ConfigFile => Path.Combine(DataDirectory, "config.json");

    public static void EnsureDataDirectory()
    {
        // Creates missing parent folders and does nothing if the folder already exists.
        Directory.CreateDirectory(DataDirectory);
    }
}
