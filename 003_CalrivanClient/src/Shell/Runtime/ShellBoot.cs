using System;
using System.Threading;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Shell.Runtime;

/// <summary>
/// The shell's injection register: the boot steps the entry assembly supplies before the shell
/// runs. The shell owns the hooks (the entry holds no reference back to it), so they live where
/// the one consumer — <see cref="ClientShell"/> — reads them.
/// </summary>
/// <remarks>
/// Tool boot: registered before the scene loads, so the shell hands the process to the tool's
/// main before any World exists.
/// </remarks>
public sealed record ShellBoot
{
    /// <summary>
    /// This stays null until Register runs; Current then falls back to Default.
    /// </summary>
    static ShellBoot? _registered;
    static readonly ShellBoot Default = new();

    /// <summary>The boot steps the running process uses; a stand-alone client finds no registered
    /// hooks, so the shell's defaults play the couch itself — no tool, no argument exporting, and
    /// no preset detector.</summary>
    public static ShellBoot Current =>
        System.Threading.Volatile.Read(ref _registered) ?? Default;

    /// <summary>
    /// Replaces this process when it runs a tool mode and returns whether it did — the shell
    /// returns without booting the game. Default: never hands off.
    /// </summary>
    public Func<SceneTree, bool> HandOff { get; init; } = static _ => false;

    /// <summary>
    /// An exported build delivers only the arguments SceneTree does not filter; this puts the
    /// user's arguments back before the parser reads them. Default: identity.
    /// </summary>
    public Func<string[], string[]> ExportedArguments { get; init; } = static args => args;

    /// <summary>Registers the running process's steps once, before the scene tree exists.
    /// Registration twice is a wiring defect, not a retry.</summary>
    public static void Register(ShellBoot boot)
    {
        ArgumentNullException.ThrowIfNull(boot);
        // The record is stored only while the slot is null. Of two racing callers, exactly one
        // wins and the other throws.
        if (Interlocked.CompareExchange(ref _registered, boot, null) is not null)
            throw new InvalidOperationException("the client boot steps were registered twice");
    }

    /// <summary>
    /// Preset to detect when a config has none — the compose root supplies the renderer's default.
    /// Default: null (no detector).
    /// </summary>
    public Func<GraphicsPreset?>? DetectPreset { get; init; }
}
