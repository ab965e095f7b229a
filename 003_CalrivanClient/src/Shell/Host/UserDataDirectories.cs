using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Calrivan.Client.Shell.Contracts;

namespace Calrivan.Client.Shell.Host;

/// <summary>The §3.4 user-data writability probe and the §6 failure classification.</summary>
public static class UserDataDirectories
{
    /// <summary>The §3.4 file name — <c>.hg-write-probe.tmp</c>.</summary>
    public const string ProbeFileName = ".hg-write-probe.tmp";

    /// <summary>
    /// Markers are matched as case-insensitive substrings anywhere in the full path, so any folder
    /// name containing one sets the hint.
    /// </summary>
    private static readonly string[] CloudSyncMarkers =
        ["onedrive", "dropbox", "icloud", "google drive", "googledrive", "box sync"];

    /// <summary>The data root — the override if the parser saw one, else the catalogued default.</summary>
    public static string ResolveRoot(LaunchArguments args, Func<string> defaultRoot) =>
        args.DataRootOverride ?? defaultRoot();

    /// <summary>The catalogued default — <c>user://dev.hg.game</c>, absolutised by the engine.</summary>
    public static string GodotDefaultRoot() => OS.GetUserDataDir();

    /// <summary>The §3.4 layout under a root.</summary>
    public static UserDataLayout Layout(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("data root is empty", nameof(root));

        // A relative root is resolved against the process's current directory, so all four paths
        // are absolute.
        var rooted = Path.GetFullPath(root);
        return new UserDataLayout(
            rooted,
            Path.Combine(rooted, "Cache"),
            Path.Combine(rooted, "Screenshots"),
            Path.Combine(rooted, "Logs"));
    }

    /// <summary>The §3.4 write-tested set — the root plus every folder.</summary>
    public static IReadOnlyList<string> WriteTested(UserDataLayout layout) =>
        [layout.Root, layout.Cache, layout.Screenshots, layout.Logs];

    /// <summary>
    /// Verify the layout is writable — create each folder, write and remove the probe, or return the reason. The §3.4
    /// step: a thrown error is the actionable failure; a create whose probe then fails is the same failure.
    /// </summary>
    public static BootError? Verify(UserDataLayout layout)
    {
        var path = layout.Root;  // the §6 path field

        try
        {
            // The root is tried first, and the loop stops at the first failure, so later folders
            // are not attempted.
            foreach (var folder in WriteTested(layout))
            {
                // This is set before any I/O, so the error names the folder that failed rather
                // than the last one that passed.
                path = folder;
                Directory.CreateDirectory(folder);
                var probe = Path.Combine(folder, ProbeFileName);
                // A one-byte write proves files can be created. CreateDirectory alone succeeds on
                // a folder that already exists but is read-only.
                File.WriteAllBytes(probe, new byte[1]);
                // A failed delete also counts as a failure, and the probe file is then left
                // behind.
                File.Delete(probe);
            }
            return null;
        }
        catch (Exception error)
        {
            // Every exception is caught here. Anything that is neither an access error nor an I/O
            // error becomes Other.
            return Classify(error, path);
        }
    }

    /// <summary>Classify an I/O failure into the §6 error kind — and fill the §6 <c>CloudSyncHint</c>.</summary>
    public static BootError Classify(Exception error, string path)
    {
        // UnauthorizedAccessException is not an IOException. Every IOException subtype, such as
        // DirectoryNotFoundException, maps to Io.
        var kind = error is UnauthorizedAccessException
            ? BootErrorKind.PermissionDenied
            : error is IOException ? BootErrorKind.Io : BootErrorKind.Other;
        return new(
            BootStep.VerifyDirectories,
            kind,
            error.Message,
            path,
            CloudSyncHint: kind == BootErrorKind.Io && InCloudSyncFolder(path));
    }

    /// <summary>Whether the path names a known cloud-sync folder.</summary>
    public static bool InCloudSyncFolder(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        foreach (var marker in CloudSyncMarkers)
        {
            if (path.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
