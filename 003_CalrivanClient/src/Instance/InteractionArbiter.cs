using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Instance;

/// <summary>The press a winning candidate's verb receives: whether it was the
/// key's edge, and the arbiter's clock.</summary>
public readonly record struct PromptPress(bool Edge, long NowMs);

/// <summary>
/// One offer for the shared interact key (LK-8280). The arbiter scans these in
/// priority order and services exactly one winner.
///
/// `Query` is evaluated fresh each frame: "is this true now".
/// `Act` receives the press, carrying both the edge and the clock.
/// `Forward` decides whether a won press is also passed on to the game.
/// </summary>
public sealed class PromptCandidate
{
    /// <summary>Trace/State identity.</summary>
    public required string Name { get; init; }

    public required int Priority { get; init; }

    /// <summary>Enabled and in range and nothing blocking, evaluated fresh.</summary>
    public required Func<bool> Query { get; init; }

    /// <summary>Re-evaluated while it wins (range/cost change the verb's words).</summary>
    public required Func<string> Label { get; init; }

    /// <summary>This candidate's prompt node. Every frame the winner shows and
    /// every loser hides. Null for a probe with no visible row.</summary>
    public Label Prompt { get; init; }

    /// <summary>
    /// The verb, given the press. `Repeat` fires the verb on every frame the
    /// key is still held; otherwise only on the press.
    /// Every winning claimant gets this (LK-8402).
    /// </summary>
    public Action<PromptPress> Act { get; init; }

    /// <summary>Every held frame while winning, not just the edge.</summary>
    public bool Repeat { get; init; }

    /// <summary>Also forward a won press to the game.</summary>
    public bool Forward { get; init; } = true;

    /// <summary>Reset run at the start of every step, on every candidate,
    /// winning or not.</summary>
    public Action Clear { get; init; }
}

/// <summary>
/// The shared-key arbiter (LK-8280): every instance prompt that contends for the
/// interact key is a candidate, and ONE scan picks what the key means this frame.
/// Candidates are kept ordered by `Priority`, lowest value first; the first whose
/// `Query` holds wins.
/// </summary>
public sealed class InteractionArbiter
{
    private readonly List<PromptCandidate> _candidates = new();
    private readonly List<Label> _prompts = new();

    /// <summary>Forwarding to the game's own handling — the caller's one seam.</summary>
    public Action<long> Forward { get; set; }

    public void Add(PromptCandidate candidate)
    {
        var at = _candidates.Count;
        // Walks back only past strictly greater priorities, so candidates with equal priority keep
        // their add order and the earlier one wins a tie.
        while (at > 0 && _candidates[at - 1].Priority > candidate.Priority)
            at--;
        _candidates.Insert(at, candidate);
        // Labels are deduplicated by reference, so a label shared by several candidates is toggled
        // once per step and shows when any of them wins.
        if (candidate.Prompt != null && !_prompts.Contains(candidate.Prompt))
            _prompts.Add(candidate.Prompt);
    }

    /// <summary>
    /// Conditions that, while any holds, keep a pressed edge from being
    /// forwarded to the game (LK-8402).
    /// </summary>
    private readonly List<Func<bool>> _keepers = new();

    /// <summary>
    /// Keepers are never removed; each one is polled on every forwarded edge for the arbiter's
    /// lifetime.
    /// </summary>
    public void KeepWhile(Func<bool> keeps) => _keepers.Add(keeps);

    /// <summary>What won this frame (read by parts and the export state).</summary>
    public PromptCandidate Winner { get; private set; }

    /// <summary>The privilege the kits saw this frame.</summary>
    public bool Free { get; private set; }

    /// <summary>
    /// One arbiter step (LK-8305): `free` is the host's privilege, `held` the
    /// key's current state.
    /// </summary>
    public void Step(bool free, bool held, long nowMs)
    {
        // The edge is tracked even while not free, so a key pressed during a lock and still held
        // when it lifts gives no edge.
        var edge = held && !_heldWas;
        _heldWas = held;
        Free = free;

        // Every frame the claimants reset and re-state; every frame the prompts
        // of the losers hide and the winner shows.
        for (var i = 0; i < _candidates.Count; i++)
            _candidates[i].Clear?.Invoke();

        // When not free, no candidate is queried, Winner stays null and every prompt hides.
        Winner = null;
        for (var i = 0; free && Winner == null && i < _candidates.Count; i++)
            if (_candidates[i].Query())
                Winner = _candidates[i];

        for (var i = 0; i < _prompts.Count; i++)
            _prompts[i].Visible = ReferenceEquals(Winner?.Prompt, _prompts[i]);

        if (Winner is { Prompt: { } prompt })
            prompt.Text = Winner.Label();

        // Release frames and locked frames neither act nor forward.
        if (!held || !free)
            return;
        // Act runs before forwarding. With Repeat it fires on every held frame, with Edge false
        // after the first.
        if (Winner?.Act is { } act && (edge || Winner.Repeat))
            act(new(edge, nowMs));
        // Only edges are forwarded, never repeats. A press with no winner still reaches the game
        // unless a keeper holds.
        if (edge && (Winner == null || Winner.Forward) && !Kept())
            Forward?.Invoke(nowMs);
    }

    /// <summary>Probe state line (LK-8468).</summary>
    public string StateText() => $"winner={Winner?.Name ?? "-"} free={(Free ? "true" : "false")}";

    /// <summary>
    /// Stops at the first keeper that holds, so later keepers are not evaluated that frame.
    /// </summary>
    private bool Kept()
    {
        for (var i = 0; i < _keepers.Count; i++)
            if (_keepers[i]())
                return true;
        return false;
    }

    private bool _heldWas;
}

/// <summary>
/// Wires the interaction arbiter into a played session: forwarding goes to the
/// game's own interact request when nothing else holds the key, and a ticker
/// node steps the arbiter once per frame.
/// </summary>
public sealed class InteractionArbiterPart : ILaunchPart
{
    public string Id => "instance.prompts";

    /// <summary>After `instance.spectate` (938).</summary>
    public int Order => 944;

    private Node _ticker;

    public void Attach(ClientContext context)
    {
        // In unplayed sessions or without a sim host, no arbiter is created or provided.
        if (!context.Played || context.Service<NetSimHost>() is not { } host)
            return;

        var arbiter = new InteractionArbiter
        {
            Forward = now =>
            {
                var game = host.Client;
                // The forwarded press is dropped while the game can rise or use second wind, a
                // work meter runs, or a fish cast exists.
                if (game is not null && !game.CanRise && !game.CanSecondWind &&
                    game.WorkMeter is not { Running: true } && game.FishCast is null)
                    game.RequestInteract(now);
            },
        };
        var keys = context.Keys;
        var locks = context.Locks;
        // The arbiter is stepped exactly once per frame by the ticker node.
        _ticker = new PromptTicker(() => arbiter.Step(
            free: locks?.GameInput is not { IsLocked: true } &&
                !(context.Service<UiInputMode>() is { UiHasFocus: true }),
            held: keys?.IsHeld("generalInteract") == true,
            host.NowMs))
        { Name = "InteractionArbiter", State = arbiter.StateText };
        context.ScreenRoot.AddChild(_ticker);
        context.Provide(arbiter);
    }

    public void Detach()
    {
        // The ticker may already be freed along with its tree, hence the validity check.
        if (_ticker is not null && GodotObject.IsInstanceValid(_ticker))
            _ticker.QueueFree();
        _ticker = null;
    }
}
