using System;
using System.Globalization;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Layout;

namespace Calrivan.Client.Ui.Party;

/// <summary>One player on the frame. The leader carries a mark drawn in place, where the leader is
/// a fact about the member rather than a section of the list. The chip is the room the member is
/// in, when that is worth saying, and "offline" when the member is not online.
/// </summary>
public partial class PartyMemberRow : Control
{
    static readonly Color HealthFill = new(0.78f, 0.22f, 0.16f, 1f);
    static readonly Color BarBack = new(0.12f, 0.1f, 0.09f, 0.75f);

    const float NameHeight = 18f;
    const float BarHeight = 8f;
    const float NameGap = 5f;

    readonly ILocalizer _text;
    readonly bool _outlined;
    PartyRow _row;

    // The stated form of this reading.
    string _chip = "";
    string _chipToken = "";

    public PartyMemberRow(PartyRow row, ILocalizer text, float width, bool outlined = false)
    {
        _outlined = outlined;
        _text = text;
        _row = row;
        Name = "Member_" + row.Id;
        // Whole-card gestures land on the frame above; the control itself takes none.
        MouseFilter = MouseFilterEnum.Ignore;
        // The height covers the name (18), the gap (5) and the bar (8), which add up to 31, with
        // room to spare.
        CustomMinimumSize = new Vector2(width, 35f);
        Fill(row);
    }

    /// <summary>Re-reads the row and takes its copy and tooltip from the shared translations. The
    /// word that names the room is looked up by the row's place key.</summary>
    public void Fill(PartyRow row)
    {
        var loc = _text;
        // The switch takes the first arm that matches. A ready answer outranks being down, being
        // down outranks being offline, and being offline outranks the room, so a downed member in
        // a ready check shows only the ready answer.
        _row = row;
        (_chip, _chipToken) = row switch
        {
            { Ready: ReadyAnswer.Pending } => (loc.Get("ui.ready.state_waiting"), "ink-muted"),
            { Ready: ReadyAnswer.Accepted } => (loc.Get("ui.ready.state_ready"), "good"),
            { Ready: ReadyAnswer.Declined } => (loc.Get("ui.ready.state_declined"), "bad"),
            { Down: true } => (loc.Get("ui.party.down"), "bad"),
            { Online: false } => (loc.Get("ui.party.offline"), "ink-muted"),
            { PlaceKey.Length: > 0 } => (loc.Get(row.PlaceKey), "quest-gold"),
            _ => ("", ""),
        };
        // The tooltip is always the chip's word, so a row with no chip has an empty tooltip.
        TooltipText = _chip;
        QueueRedraw();
    }

    /// <summary>How the row reads, for the probe.</summary>
    public string StateText() => _row.Name
        + ":" + (_row.HealthKnown
            ? ((int)Math.Round(_row.Health * 100f)).ToString(CultureInfo.InvariantCulture) : "?")
        + (_row.IsSelf ? ":me" : "")
        + (_row.PlaceKey.Length > 0 ? "@" + _row.PlaceKey : "");

    /// <summary>The chip's word, for the probe.</summary>
    public string Chip => _chip;

    public override void _Draw()
    {
        var font = GetThemeDefaultFont();
        var fontSize = 14;
        var ink = Token("ink", Colors.White);

        // The leader is marked where the name is drawn, which keeps every member on one line.
        var indent = 0f;
        if (_row.Leader)
        {
            DrawCrown(new Rect2(0f, 3f, 14f, 11f), Token("quest-gold", Colors.Gold));
            // The crown is 14 wide, and the name starts at 18, which leaves a 4 pixel gap.
            indent = NameHeight;
        }

        var nameColour = _row.Online ? ink : Token("ink-disabled", Colors.Gray);
        // The chip keeps its room, so the two halves split the row and leave the name enough width.
        float chipW = _chip.Length > 0
            ? font.GetStringSize(_chip, width: -1f, fontSize: 12).X + 8f
            : 0f;
        // The chip's measured width plus 8 is taken off, but the name never gets less than 24. For
        // example, a 200 wide row with a leader and a 60 wide chip leaves 122 for the name.
        var nameW = Mathf.Max(24f, Size.X - indent - chipW);
        if (_outlined)
        {
            DrawStringOutline(font, new Vector2(indent, 14f), _row.Name,
                width: nameW, fontSize: fontSize, size: 4, modulate: PlayerHud.Outline);
        }
        DrawString(font, new Vector2(indent, 14f), _row.Name,
            width: nameW, fontSize: fontSize, modulate: nameColour);

        if (_chip.Length > 0)
        {
            // Any other token, including the muted one, falls back to the muted colour.
            var colour = _chipToken switch
            {
                "good" => Token("good", Colors.SeaGreen),
                "bad" => Token("bad", Colors.IndianRed),
                "quest-gold" => Token("quest-gold", Colors.Gold),
                _ => Token("ink-muted", Colors.Gray),
            };
            // Drawn at the full width, right-aligned, which removes the need to place the text
            // by its measured width.
            if (_outlined)
            {
                DrawStringOutline(font, new Vector2(0f, 14f), _chip,
                    HorizontalAlignment.Right, Size.X, 12, 4, PlayerHud.Outline);
            }
            DrawString(font, new Vector2(0f, 14f), _chip, HorizontalAlignment.Right,
                Size.X, 12, colour);
        }

        // The meter runs along the row beneath, at the row's full width.
        var bar = new Rect2(0f, NameHeight + NameGap, Size.X, BarHeight);
        DrawRect(bar, BarBack);
        if (_row.HealthKnown)
        {
            // The fill sits 1 pixel inside the rim on every side, and its length scales with
            // Health as a fraction. For example, a 200 wide bar at 0.5 health fills 99.
            DrawRect(new Rect2(bar.Position + Vector2.One,
                new Vector2((bar.Size.X - 2f) * _row.Health, bar.Size.Y - 2f)), HealthFill);
        }
        var rimColour = Token("line-strong", Colors.Gray);
        // When health is unknown, only the background and a fainter rim are drawn.
        rimColour.A = _row.HealthKnown ? 0.6f : 0.3f;
        DrawRect(bar, rimColour, filled: false, width: 1f);
    }

    /// <summary>A three-peaked crown filling the given rect.</summary>
    void DrawCrown(Rect2 r, Color colour)
    {
        var origin = r.Position;
        var w = r.Size.X;
        var h = r.Size.Y;
        // The base runs along the bottom edge, the outer points sit at a quarter height, and the
        // middle peak reaches the top of the rect.
        DrawColoredPolygon(new[]
        {
            origin + new Vector2(0f, h),
            origin + new Vector2(0f, h * 0.25f),
            origin + new Vector2(w * 0.30f, h * 0.60f),
            origin + new Vector2(w * 0.50f, 0f),
            origin + new Vector2(w * 0.70f, h * 0.60f),
            origin + new Vector2(w, h * 0.25f),
            origin + new Vector2(w, h),
        }, colour);
    }

    /// <summary>A vocabulary name's colour from the theme's Tokens, or the fallback where the
    /// theme does not define it.</summary>
    Color Token(string token, Color fallback)
    {
        // Theme keys use underscores, so "ink-muted" is looked up as "ink_muted".
        var key = token.Replace('-', '_');
        return HasThemeColor(key, "Tokens") ? GetThemeColor(key, "Tokens") : fallback;
    }
}
