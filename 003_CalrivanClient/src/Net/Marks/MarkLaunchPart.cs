/*
 * Connects the mark key to the player-facing report flow: when a session is played with a network
 * host that has a mark part, the part is given the process log ring and its outcome events turn
 * into toasts. A note request opens a panel with a text field; sending it finishes the capture
 * with the typed note and then asks the part to send a report carrying the note, a machine info
 * block and a JPEG of the frame shown when the panel opened. Server answers arrive through the
 * current game client and are counted for tests. Game input and camera locks are pushed when the
 * panel opens and popped when it closes.
 */
using System;
using System.Globalization;
using System.IO;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Marks;

internal static class MarkLaunchParts
{
    /// <summary>
    /// Runs when the module loads, so the catalog knows the "marks" part before any launch context
    /// is built.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("marks", () => new MarkLaunchPart());
}

/// <summary>
/// The side channel's client end: turns the mark key's capture into a report without
/// stopping play, toasts the outcome, and offers the report notes box (a text field with
/// Cancel and Send buttons): the capture rides along with the finished note.
/// </summary>
public sealed class MarkLaunchPart : ILaunchPart
{
    /// <summary>Widest screenshot written into the report; the image is scaled
    /// down to this (keeping aspect) before the JPEG encode, so a 4K screen stays a
    /// readable JPEG instead of a multi-megabyte picture.</summary>
    public const int ShotMaxWidth = 1280;

    /// <summary>JPEG quality for the report screenshot: small files, legible game.</summary>
    public const float ShotQuality = 0.75f;

    private MarkPart? _part;
    private NetSimHost? _host;
    private MenuLayer? _layer;
    private IGameLocks? _locks;
    private ISystemNotifications? _toasts;
    private MenuPanel? _box;
    /// <summary>
    /// The client whose ReportAnswered event is currently subscribed; rebound on each send if the
    /// host's client has changed.
    /// </summary>
    private GameClient? _answers;
    /// <summary>
    /// Read on each call rather than cached, so a localizer provided after Attach is still used.
    /// </summary>
    private Func<ILocalizer?> _localizer = () => null;

    /// <inheritdoc/>
    public string Id => "marks";

    /// <inheritdoc/>
    public int Order => 940;

    /// <summary>Reports the server has answered in this process (tests poll this).</summary>
    public int ReportsAnswered { get; private set; }

    /// <summary>Server answer of the most recent report (tests poll this).</summary>
    public ReportResult LastReportResult { get; private set; }

    /// <inheritdoc/>
    public void Attach(ClientContext context)
    {
        // Without a played context, a host, or a mark part, nothing is subscribed and the part is
        // not provided, so it stays inert.
        if (!context.Played || context.Service<NetSimHost>() is not { } host ||
            host.Part<MarkPart>() is not { } part)
        {
            return;
        }

        _part = part;
        _host = host;
        _layer = context.Service<MenuLayer>();
        _locks = context.Locks;
        _toasts = context.Service<ISystemNotifications>();
        _localizer = () => context.Service<ILocalizer>();
        // Install returns the same ring on later attaches, so a second attach does not add a
        // second logger.
        part.Log = MarkLogRing.Install();
        part.Saved += OnSaved;
        part.TooSoon += OnTooSoon;
        part.Failed += OnFailed;
        // Without a menu layer there is nowhere to show the notes box, so note requests are left
        // unhandled.
        if (_layer is not null)
        {
            part.NoteRequested += OpenReport;
        }

        context.Provide(this);
    }

    /// <inheritdoc/>
    public void Detach()
    {
        // Closing first pops the input and camera locks an open box would otherwise leave pushed.
        CloseBox();
        _part?.Saved -= OnSaved;
        _part?.TooSoon -= OnTooSoon;
        _part?.Failed -= OnFailed;
        _part?.NoteRequested -= OpenReport;
        if (_answers is not null)
        {
            _answers.ReportAnswered -= OnAnswered;
        }

        _answers = null;
        _part = null;
    }

    private string Text(string key, string english, params object[] args)
    {
        ILocalizer? localizer = _localizer();
        // With a localizer, the localized text is used as is; without one, the English text is
        // formatted with the arguments only when there are any, so "Mark saved in {0}" becomes
        // "Mark saved in" plus the folder, while argument-free English keeps any braces literally.
        string text = localizer is null ? english : args.Length == 0 ? localizer.Get(key) : localizer.Get(key, args);
        return localizer is not null || args.Length == 0
            ? text
            : string.Format(CultureInfo.InvariantCulture, english, args);
    }

    private void OnSaved(string path) =>
        _toasts?.Show(Text("mark.saved", "Mark saved in {0}", Path.GetDirectoryName(path) ?? path));

    private void OnTooSoon() => _toasts?.Show(Text("mark.too_soon", "Marked a moment ago; wait two seconds"));

    private void OnFailed(string error) => _toasts?.Show(Text("mark.failed", "Could not save the mark: {0}", error));

    private void OnAnswered(ushort id, ReportResult result)
    {
        ReportsAnswered++;
        LastReportResult = result;
        GD.Print($"report: #{id} answered {result}");
        // Any result other than the three named ones, including values added later, is shown as
        // the too-large message.
        _toasts?.Show(result switch
        {
            ReportResult.Saved => Text("report.saved", "Report sent. Thank you!"),
            ReportResult.TooSoon => Text("report.too_soon", "Report not sent: one every 30 seconds"),
            ReportResult.MarkOff => Text("report.mark_off", "This server does not take reports; the mark is saved on your computer"),
            _ => Text("report.bad", "Report not sent: it was too large"),
        });
    }

    /// <summary>JPEG bytes of the shown frame, written whole into the report's
    /// screenshot section. Empty when there is no image to take.</summary>
    private static byte[] Screenshot(Viewport viewport)
    {
        try
        {
            ViewportTexture? texture = viewport.GetTexture();
            Image? image = texture?.GetImage();
            // No texture, no image, or an empty image gives an empty array, which the report
            // carries as an empty screenshot section.
            if (image is null || image.IsEmpty())
            {
                return [];
            }

            if (image.GetWidth() > ShotMaxWidth)
            {
                // Height keeps the aspect: a 3840x2160 frame becomes 1280x720. Math.Max keeps the
                // height at least 1 for very wide images, where 3000x1 would otherwise compute 0.
                image.Resize(ShotMaxWidth,
                    Math.Max(1, image.GetHeight() * ShotMaxWidth / image.GetWidth()),
                    Image.Interpolation.Bilinear);
            }

            return image.SaveJpgToBuffer(ShotQuality);
        }
        catch (Exception ex)
        {
            GD.PushWarning("report: no screenshot (" + ex.Message + ")");
            return [];
        }
    }

    /// <summary>The report's info section: build, platform, graphics and display: cheap
    /// text that tells which machine the report came from.</summary>
    private static string Info(Viewport viewport)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        Vector2 window = viewport.GetVisibleRect().Size;
        return $"client_build={BuildInfo.Commit} protocol=140\n" +
               $"os={OS.GetName()} {OS.GetVersion()} locale={OS.GetLocale()}\n" +
               $"gpu={RenderingServer.GetVideoAdapterName()} renderer={RenderingServer.GetCurrentRenderingMethod()}\n" +
               $"window={window.X.ToString("0", inv)}x{window.Y.ToString("0", inv)} fps={Engine.GetFramesPerSecond().ToString("0", inv)}\n";
    }

    private void OpenReport(MarkCapture capture)
    {
        if (_layer is null || _part is null)
        {
            return;
        }

        // Only one box exists at a time; reopening replaces the old one and balances its locks.
        CloseBox();
        Viewport viewport = _layer.GetViewport();
        // Taken before the box is built and pushed, so the picture is of the game, not of this
        // panel.
        byte[] shot = Screenshot(viewport);
        string info = Info(viewport);
        var box = new MenuPanel("ReportBox", Text("report.title", "Report a problem"));
        var field = new LineEdit
        {
            Name = "ReportText",
            MaxLength = 500,
            CustomMinimumSize = new Vector2(560, 0),
            PlaceholderText = Text("report.placeholder", "What went wrong? Enter sends, Esc cancels"),
        };
        box.Body.AddChild(field);
        box.Body.AddChild(new Label
        {
            Name = "ReportHint",
            Text = Text("report.hint", "Sends a screenshot and the last 5 minutes of the game's log to the server."),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        });
        MarkPart part = _part;
        Action cancel = CloseBox;
        Action send = () =>
        {
            // The text is read before CloseBox, which removes the panel holding the field.
            string note = field.Text;
            CloseBox();
            part.Finish(capture, note);
            // Subscribing here rather than in Attach follows the host's current client, which can
            // change between reports.
            if (_host?.Client is { } client && !ReferenceEquals(client, _answers))
            {
                // After a respawn the answers must come from the new session.
                if (_answers is not null)
                {
                    _answers.ReportAnswered -= OnAnswered;
                }

                _answers = client;
                client.ReportAnswered += OnAnswered;
            }

            // A false return means an earlier report is still in flight; the capture was already
            // finished above either way.
            if (!part.SendReport(capture, note, info, shot))
            {
                _toasts?.Show(Text("report.busy", "Report not sent: still sending the last one"));
            }
        };
        field.TextSubmitted += _ => send();
        field.GuiInput += e =>
        {
            if (e is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
            {
                // Marks the key as handled so Escape is not processed again further up after
                // cancelling.
                field.AcceptEvent();
                cancel();
            }
        };
        box.AddButton("ReportCancel", Text("mark.cancel", "Cancel"), cancel);
        box.AddButton("ReportSend", Text("mark.send", "Send"), send, primary: true);
        _box = box;
        // Pushed here and popped in CloseBox in reverse order; every path that removes the box
        // must go through CloseBox to keep the counts balanced.
        _locks?.GameInput.Push();
        _locks?.CameraControl.Push();
        _layer.Push(box, cancel);
        // Focus is grabbed a frame later, once the panel is in the tree; the checks skip it if the
        // box was closed or freed in between.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(field) && field.IsInsideTree())
            {
                field.GrabFocus();
            }
        }).CallDeferred();
    }

    private void CloseBox()
    {
        if (_box is null)
        {
            return;
        }

        MenuPanel box = _box;
        // Cleared before closing the layer, so a cancel callback fired by the close finds no box
        // and returns without popping the locks twice.
        _box = null;
        // The layer may already be freed during teardown; the locks are still popped in that case.
        if (_layer is not null && GodotObject.IsInstanceValid(_layer))
        {
            _layer.Close(box);
        }

        _locks?.CameraControl.Pop();
        _locks?.GameInput.Pop();
    }
}
