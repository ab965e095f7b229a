using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.Instance;

/// <summary>
/// The machinery every prompt-style HUD part shares: one <c>CanvasLayer</c> per part,
/// added to the screen root, holding a prompt label and whatever the part builds
/// beside it, its candidates registered with the shared arbiter, and its detach
/// tearing all of it down. A part keeps only what is genuinely its own.
/// </summary>
public abstract class PromptHudPart : ILaunchPart
{
    private const int HudLayer = 50;

    public abstract string Id { get; }
    public abstract int Order { get; }

    protected abstract string HudName { get; }
    protected abstract string PromptName { get; }

    protected NetSimHost? Host { get; private set; }
    protected ILocalizer? Text { get; private set; }
    protected IKeyMappingRegistry? Keys { get; private set; }
    protected Label? Prompt { get; private set; }

    protected virtual float PromptAbovePx => 0f;
    protected virtual bool Themed => false;

    public abstract void Attach(ClientContext context);
    public abstract string StateText();

    protected abstract PromptCandidate[] Candidates();

    /// <summary>Runs only when the part can draw at all, so building may read the session.</summary>
    protected bool AttachHud(ClientContext context)
    {
        // Outside a played session the part draws nothing and registers no candidates.
        if (!context.Played) return false;
        Host = context.Service<NetSimHost>();
        Text = context.Service<ILocalizer>();
        // Returning here, before any node exists, leaves Detach nothing to free.
        if (Host is null || Text is null) return false;
        Keys = context.Keys;

        _canvas = new CanvasLayer { Name = HudName, Layer = HudLayer };
        var holder = new InstanceHudHolder(Tick) { Name = HudName + "Holder", State = StateText };
        holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        if (Themed) _theme = new UiTheme(holder, context.Settings);
        // The prompt is added first, so whatever Build adds follows it in tree order and draws
        // over it.
        Prompt = InstanceHudHolder.Prompt(PromptName, PromptAbovePx);
        holder.AddChild(Prompt);
        Build(holder);
        _canvas.AddChild(holder);
        // The layer joins the screen only once it is fully built.
        context.ScreenRoot.AddChild(_canvas);

        // Without an arbiter the candidates are never registered, and the prompt never shows.
        if (context.Service<InteractionArbiter>() is { } arbiter)
            foreach (PromptCandidate candidate in Candidates()) arbiter.Add(candidate);
        return true;
    }

    public void Detach()
    {
        // The theme is disposed before its holder is queued for freeing.
        _theme?.Dispose();
        _theme = null;
        // Freeing the canvas also frees the holder, the prompt and everything Build added. The
        // validity check skips a canvas that is already freed.
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        _canvas = null;
    }

    protected virtual void Build(Control holder) { }
    protected virtual void Tick() { }

    protected string KeyLabel => InstanceHudHolder.InteractLabel(Keys!);

    private CanvasLayer? _canvas;
    private UiTheme? _theme;
}
