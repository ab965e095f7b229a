using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Calrivan.Client.Shell.Host;

namespace Calrivan.Client.Update;

/// <summary>What the staged build is started with: the install root it replaces, the old build's process to wait
/// for, and the arguments to start the installed build with.</summary>
public sealed record ApplyRequest(string InstallRoot, int WaitPid, IReadOnlyList<string> Arguments);

/// <summary>
/// Installs a staged build over the running one. The old build starts the staged build with
/// <see cref="ApplyArguments"/> and quits; the staged build waits for it, copies itself over the install root and
/// starts the installed copy with the player's arguments.
/// </summary>
public static class UpdateInstaller
{
    public const string ApplyFlag = "--apply-update";

    /// <summary>How long the staged build waits for the old one to quit before it installs anyway.</summary>
    public static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(60);

    /// <summary>The folder a build is installed in, from its executable: the executable's folder, and on macOS the
    /// folder holding the app bundle. Null for an executable outside that layout.</summary>
    public static string? InstallRootOf(string exePath, string platform)
    {
        if (string.IsNullOrEmpty(exePath))
            return null;
        var folder = Path.GetDirectoryName(Path.GetFullPath(exePath));
        if (platform != UpdatePlatform.MacOs)
            return folder;
        // <root>/<name>.app/Contents/MacOS/<exe>
        var contents = Path.GetDirectoryName(folder);
        var bundle = Path.GetDirectoryName(contents);
        return Path.GetFileName(folder) == "MacOS" && Path.GetFileName(contents) == "Contents"
            && bundle is not null && bundle.EndsWith(".app", StringComparison.Ordinal)
            ? Path.GetDirectoryName(bundle)
            : null;
    }

    /// <summary>Why the build in this folder cannot replace itself, or null when it can.</summary>
    public static string? CannotUpdate(string installRoot)
    {
        try
        {
            var probe = Path.Combine(installRoot, UserDataDirectories.ProbeFileName);
            File.WriteAllBytes(probe, new byte[1]);
            File.Delete(probe);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"this build cannot update itself: {installRoot} is not writable ({e.Message})";
        }
    }

    /// <summary>The user arguments the staged build is started with.</summary>
    public static IEnumerable<string> ApplyArguments(string installRoot, int waitPid, IReadOnlyList<string> userArgs) =>
        [ApplyFlag, installRoot, waitPid.ToString(System.Globalization.CultureInfo.InvariantCulture), .. userArgs];

    /// <summary>The install request these user arguments carry, or null for an ordinary start.</summary>
    public static ApplyRequest? ParseApply(IReadOnlyList<string> userArgs) =>
        userArgs.Count >= 3 && userArgs[0] == ApplyFlag && int.TryParse(userArgs[2], out var pid)
            ? new ApplyRequest(userArgs[1], pid, [.. userArgs.Skip(3)])
            : null;

    /// <summary>Unzipping drops the executable bit; this sets it again. Windows has none.</summary>
    public static void MarkExecutable(string path)
    {
        if (OperatingSystem.IsWindows())
            return;
        File.SetUnixFileMode(path, File.GetUnixFileMode(path)
            | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    /// <summary>Installs the staged build at <paramref name="stagedRoot"/> over the request's install root and starts
    /// the installed executable; false when the install or the start failed.</summary>
    public static bool Apply(ApplyRequest request, string stagedRoot, string platform, Action<string> log,
        Func<string, IReadOnlyList<string>, bool> start)
    {
        try
        {
            using var old = Process.GetProcessById(request.WaitPid);
            if (!old.WaitForExit(ExitWait))
                log($"update: build {request.WaitPid} is still running; installing anyway");
        }
        catch (ArgumentException)
        {
            // It has already quit.
        }
        log($"update: installing the {platform} build {stagedRoot} into {request.InstallRoot}");
        string exe;
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(stagedRoot, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(request.InstallRoot, Path.GetRelativePath(stagedRoot, dir)));
            foreach (var file in Directory.EnumerateFiles(stagedRoot, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(request.InstallRoot, Path.GetRelativePath(stagedRoot, file)), overwrite: true);
            // The installed copy of the executable this process runs from.
            exe = Path.Combine(request.InstallRoot, Path.GetRelativePath(stagedRoot, Environment.ProcessPath!));
            MarkExecutable(exe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("update: install failed: " + e.Message);
            return false;
        }
        var started = start(exe, request.Arguments);
        log(started ? "update: started " + exe : "update: could not start " + exe);
        return started;
    }
}
