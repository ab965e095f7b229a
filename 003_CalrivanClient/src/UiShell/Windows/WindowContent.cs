using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Reactive;

namespace Calrivan.Client.UiShell.Windows;

public partial class WindowContent : Control, IWindowContent
{
    /// <summary>
    /// Whether this content is kept when its window is closed.
    /// </summary>
    [Export]
    public bool KeepWhenClosed { get; set; } = false;

    /// <summary>
    /// Whether this content is modal content.
    /// </summary>
    [Export]
    public bool IsModal { get; set; } = false;

    [Export]
    public ModalBackdrop Backdrop { get; set; } = ModalBackdrop.Blurred;

    /// <summary>
    /// Whether this window may be minimized.
    /// </summary>
    [Export]
    public bool CanMinimize { get; set; } = false;

    [Export]
    public string WindowTitle { get; set; } = "";

    [Export]
    public string WindowTag { get; set; } = "";

    [Export]
    public bool CanPin { get; set; } = true;

    [Export]
    public bool CanClose { get; set; } = true;

    [Export]
    public bool Dockable { get; set; } = true;

    public WindowSettings? SettingsOverride { get; set; }

    public Control Root => this;

    // a generated scene's title comes from the node. a view can override
    // this to stay dynamic, ie lazy or bound.
    public virtual string Title => WindowTitle;

    /// <summary>
    /// derived from the node's Name, so renaming the node changes this value.
    /// </summary>
    public virtual string WindowName => new WindowLayout(null).WindowName(Name.ToString());

    public Bindings Bindings { get; } = new();

    /// <summary>The content's tab set, or null for content without tabs.</summary>
    public TabGroup? Tabs { get; set; }

    /// <summary>The object window hosting this content, or null.</summary>
    public IWindowContent? Adapter { get; set; }

    // the frame hosting this content. null until attached.
    public IWindowFrame? Frame { get; private set; }

    // the rules the frame should follow with this content: an explicit
    // SettingsOverride if set, else defaults built from the exported fields.
    public virtual WindowSettings Settings
    {
        get
        {
            // an override is returned as is, so every exported flag below, Dockable included, is
            // ignored while it is set.
            if (SettingsOverride is not null)
                return SettingsOverride;

            // a new settings object is built on every read, so changes to the exported fields show
            // up on the next read and callers never share one instance.
            var settings = new WindowSettings(
                WindowTag,
                Resizable: WindowResizeAxes.Horizontal | WindowResizeAxes.Vertical,
                Pinnable: CanPin,
                Closable: CanClose,
                DestroyWhenClosed: !KeepWhenClosed,
                Modal: IsModal,
                Minimizable: CanMinimize,
                ContentSized: false,
                MaxWidth: 0f,
                MaxHeight: 0f,
                SpawnLocation: WindowSpawnLocation.Free,
                0.5f,
                0.5f,
                Backdrop: Backdrop
            );

            // Dockable is assigned after construction, so it applies only to these built defaults
            // and never to an override.
            settings = settings with { Dockable = Dockable };

            return settings;
        }
    }

    /// <summary>
    /// overrides should call base, or Frame stays null.
    /// </summary>
    public virtual void OnAttached(IWindowFrame frame) => Frame = frame;

    public virtual void OnShown() { }

    public virtual void OnHidden() { }

    public virtual void OnClosed()
    {
        // bindings are released before the frame reference is dropped.
        Bindings.Dispose();
        Frame = null;
    }
}
