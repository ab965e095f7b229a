using System;
using Godot;
using Calrivan.Client.Instance;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Party;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Tests;

/// <summary>
/// Verification harness: attaches the player-interaction stack after the live shell has loaded,
/// against a fake <see cref="IPlayerMenuSource"/>, so the prompt, the menu and the inspect
/// window are harness-controlled. Its arbiter and popup layer live as long as the harness node.
/// </summary>
public partial class PlayerMenuProbe : Node
{
    public const uint Bram = 7;
    private readonly Source _source = new();
    private PlayerMenu _menu;
    private Label _prompt;

    /// <summary>
    /// Returns false and builds nothing when the node is not a ClientShell or it has no localizer;
    /// every later call then works against a null menu.
    /// </summary>
    public bool Attach(Node shell)
    {
        if (shell is not ClientShell sh) return false;
        var l = sh.Context.Service<ILocalizer>();
        if (l == null) return false;
        var ctx = sh.Context;

        // Its own canvas layer keeps the prompt and menu drawing above canvas layers with a lower
        // index.
        var layer = new CanvasLayer { Name = "PlayerMenuProbeLayer", Layer = 50 };
        _prompt = InstanceHudHolder.Prompt("PlayerPrompt");
        layer.AddChild(_prompt);
        _menu = new PlayerMenu(_source, l, ctx.Service<IEscapeHierarchy>(), ctx.Service<IWindowController>() as WindowController);
        layer.AddChild(_menu.Menu);
        AddChild(layer);

        var arbiter = new InteractionArbiter();
        var keys = ctx.Keys;
        arbiter.Add(_menu.Candidate(_prompt, () => InstanceHudHolder.InteractLabel(keys)));
        var ui = ctx.Service<UiInputMode>();
        AddChild(new PromptTicker(() =>
        {
            // Interaction may step only while no UI element holds focus; a missing UiInputMode
            // counts as unfocused.
            arbiter.Step(ui is not { UiHasFocus: true }, keys.IsHeld("generalInteract"), (long)Time.GetTicksMsec());
            _menu.Tick();
        }) { Name = "PlayerMenuTicker" });
        return true;
    }

    /// <summary>Set whether the nearby entity counts as a member of the own party.</summary>
    public void SetMember(bool member) => _source.Member = member;

    /// <summary>Move the nearby entity out of reach.</summary>
    public void WalkAway() => _source.Near = false;

    public string State()
    {
        // Spaces become underscores so each field of the state line stays one space-free token.
        var p = _prompt is { Visible: true } ? _prompt.Text.Replace(' ', '_') : "hidden";
        var focus = GetViewport()?.GuiGetFocusOwner();
        return $"prompt={p} {_menu?.StateText()} acts={_source.Acts} focus={focus?.Name}";
    }

    /// <summary>
    /// Close whatever the live player window is showing.
    /// </summary>
    public void CloseGear() => _menu?.Gear?.Frame?.Close();

    /// <summary>Canned answers for a single nearby entity; every action is recorded.</summary>
    private sealed class Source : IPlayerMenuSource
    {
        public InspectView Inspected { get; private set; }
        public bool Near = true;
        public bool Member;
        public string Acts = "";

        /// <summary>
        /// When out of reach this returns uint.MaxValue instead of Bram, and Within is false for
        /// every entity.
        /// </summary>
        public uint Nearest(int reachMm) => Near ? Bram : uint.MaxValue;
        public bool Within(uint entity, int maxMm) => Near && entity == Bram;
        /// <summary>
        /// Every entity other than Bram gets an empty name.
        /// </summary>
        public string NameOf(uint entity) => entity == Bram ? "Bram" : "";
        public bool InOwnParty(uint entity) => Member;
        public void Trade(uint entity) => Act($"trade:{entity}");
        public void Invite(uint entity) => Act($"invite:{entity}");
        public void Whisper(string name) => Act($"whisper:{name}");

        public void Inspect(uint entity, string name)
        {
            Act($"inspect:{entity}");
            Inspected = new InspectView(entity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                name, true, 7, new[] { new InspectPiece("slot.weapon1", "item.base.sword", "", "") });
        }

        public void ClearInspect() => Inspected = null;
        public void Poll() { }

        /// <summary>
        /// Actions join with commas in call order, for example "trade:7,invite:7", with no leading
        /// comma on the first.
        /// </summary>
        private void Act(string act) => Acts = Acts + (Acts.Length > 0 ? "," : "") + act;
    }
}
