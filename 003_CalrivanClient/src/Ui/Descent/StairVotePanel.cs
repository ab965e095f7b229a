using System.Globalization;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Protocol;
using P = Calrivan.Client.Hud.PlayerHud;
namespace Calrivan.Client.Ui.Descent;

/// <summary>
/// Stairs, as the party sees them. There is one card per stair. Each card shows:
/// the stair's depth and kind, its route and the route's note, the unspent Embers,
/// and who voted for it. Below the cards come the vote's phase and, once the vote
/// is settled, the tie and idle lines.
/// </summary>
public partial class StairVotePanel : Control
{
    const float Top = 56f;
    const float CardWidth = 230f;

    // Inks shared with the objective line, so the two read as one.
    static readonly Color Gold = ObjectiveLine.TitleInk;
    static readonly Color Met = ObjectiveLine.MetInk;
    static readonly Color Ink = ObjectiveLine.LineInk;
    // Route inks: the descent warning ink at full opacity, and the met ink for a boon.
    public static readonly Color WarningInk = new(DescentInks.Warning.R, DescentInks.Warning.G, DescentInks.Warning.B, 1f);
    public static readonly Color BoonInk = Met;

    /// <summary>One plate per stair, built once and refilled on every Show.</summary>
    sealed record Card(PanelContainer Box, Label Head, Label Route, Label Note, Label Embers, Label Who, Label Badge);

    readonly ILocalizer _text;
    readonly PanelContainer _plate = new() { Name = "VotePlate", MouseFilter = MouseFilterEnum.Ignore };
    readonly Label _title;
    readonly Card[] _cards = new Card[2];
    readonly Label _phase, _tie;

    public StairVotePanel(ILocalizer text)
    {
        _text = text;
        Name = "StairVotePanel";
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        SetAnchorsPreset(LayoutPreset.FullRect);
        _plate.AddThemeStyleboxOverride("panel", PlayerHud.PlateBox(12, 8, 0));
        AddChild(_plate);
        var c = new VBoxContainer { Name = "Column", MouseFilter = MouseFilterEnum.Ignore };
        c.AddThemeConstantOverride("separation", 6);
        _plate.AddChild(c);
        _title = RunHud.Line(c, "Title", Gold, 15);
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        var row = new HBoxContainer { Name = "Cards", MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);
        c.AddChild(row);
        for (int k = 0; k < _cards.Length; k++) _cards[k] = NewCard(row, k);
        _phase = RunHud.Line(c, "Phase", P.Cream, 14);
        _tie = RunHud.Line(c, "Tie", Ink, 12);
        _phase.HorizontalAlignment = _tie.HorizontalAlignment = HorizontalAlignment.Center;
        _plate.Visible = false;
    }

    public StairVoteView View { get; private set; }

    public string StateText() =>
        $"{StairVoteRules.StateText(View)} shown={(_plate.Visible ? 1 : 0)} "
        + $"lines='{_cards[0].Head.Text} / {_cards[0].Route.Text} | {_cards[1].Head.Text} / {_cards[1].Route.Text} | {_phase.Text} | {_tie.Text}'";

    public void Show(StairVoteView v)
    {
        View = v;
        // A null view hides the plate and keeps the cards' last text, and View becomes null, so
        // StateText reports the empty view.
        _plate.Visible = v != null;
        if (v == null) return;
        _title.Text = _text.Get("descent.vote.title");
        // Stairs must hold at least two entries, since each of the two cards reads its own index;
        // any past the second are not shown.
        for (int k = 0; k < _cards.Length; k++) ShowCard(_cards[k], v.Stairs[k], v);
        // Invariant digits keep the seconds the same whatever the player's locale.
        var seconds = v.PullSeconds.ToString(CultureInfo.InvariantCulture);
        _phase.Text = _text.Get(StairVoteRules.PhaseKey(v.Phase), seconds);
        RunHud.SetInk(_phase, v.Phase == StairPhase.Voting ? Gold : v.Phase == StairPhase.Chosen ? Met : P.Cream);
        var tie = new System.Collections.Generic.List<string>(2);
        // The tie and idle lines appear only once the vote counts down its pull (Voting) or is
        // Chosen, so nothing is shown while the stairs rise or stand open.
        bool settled = v.Phase is StairPhase.Voting or StairPhase.Chosen;
        // An empty tie name falls back to "someone", so the tie text always gets a name.
        if (settled && v.TieKey.Length > 0) tie.Add(_text.Get(v.TieKey, v.TieName.Length > 0 ? v.TieName : _text.Get("descent.vote.someone")));
        if (settled && v.Idle > 0) tie.Add(_text.Get("descent.vote.idle", v.Idle.ToString(CultureInfo.InvariantCulture)));
        _tie.Text = string.Join("  ·  ", tie);
        // The line is hidden when empty so the column doesn't keep a blank row under the phase.
        _tie.Visible = _tie.Text.Length > 0;
        // Shrinks the plate back to its content first; without this it keeps the width of longer
        // earlier text and sits off-centre.
        _plate.ResetSize();
        var sz = _plate.GetCombinedMinimumSize();
        // Centred across the viewport at a fixed top: a 1280-wide viewport and a 500-wide plate
        // put it at (390, 56).
        _plate.Position = new Vector2((GetViewportRect().Size.X - sz.X) / 2f, Top);
    }

    /// <summary>One card as plain text: its kind, route, Embers and voters.</summary>
    public string PropText(StairCardView s)
    {
        var who = Voters(s);
        return $"{_text.Get(StairVoteRules.KindKey(s.Kind))}\n{RouteLine(s)}  ·  {Embers(s)}"
             + (who.Length > 0 ? "\n" + who : "");
    }

    /// <summary>The route's share of the card: its name, or the unknown route's title.</summary>
    string RouteLine(StairCardView s) => s.RouteId is null
        ? _text.Get(RouteCatalog.KindKey(RouteKind.Unknown))
        : s.RouteId == "descent.route.unknown"
            ? _text.Get(RouteCatalog.KindKey(s.Route), _text.Get("descent.route.unknown"))
            : _text.Get(RouteCatalog.KindKey(s.Route), _text.Get(RouteCatalog.NameKey(s.RouteId)));

    string Embers(StairCardView s) => _text.Get("descent.vote.embers", s.Embers.ToString(CultureInfo.InvariantCulture));

    string Voters(StairCardView s)
    {
        var names = new System.Collections.Generic.List<string>(s.Voters.Count);
        foreach (var v in s.Voters)
        {
            var n = v.Self ? _text.Get("descent.vote.you") : v.Name.Length > 0 ? v.Name : _text.Get("descent.vote.someone");
            if (v.Leader) n = _text.Get("descent.vote.leader", n);
            // The local player always comes first, and the others keep the order they came in.
            if (v.Self) names.Insert(0, n); else names.Add(n);
        }
        return string.Join(", ", names);
    }

    void ShowCard(Card c, StairCardView s, StairVoteView v)
    {
        c.Head.Text = _text.Get("descent.vote.level", s.Depth.ToString(CultureInfo.InvariantCulture))
                    + "  ·  " + _text.Get(StairVoteRules.KindKey(s.Kind));
        c.Route.Text = RouteLine(s);
        RunHud.SetInk(c.Route, s.Route == RouteKind.Warning ? WarningInk : s.Route == RouteKind.Boon ? BoonInk : Ink);
        // Only a named route has a note; a null or unknown route id shows none and the line is
        // hidden.
        c.Note.Text = s.RouteId is null or "descent.route.unknown" ? "" : _text.Get(RouteCatalog.NoteKey(s.RouteId));
        c.Note.Visible = c.Note.Text.Length > 0;
        c.Embers.Text = Embers(s);
        var names = Voters(s);
        c.Who.Text = names.Length > 0 ? names : _text.Get("descent.vote.nobody");
        RunHud.SetInk(c.Who, names.Length > 0 ? P.Cream : new Color(Ink, 0.6f));
        // Chosen outranks yours, and yours is not shown while the stairs still rise.
        c.Badge.Text = s.Chosen ? _text.Get("descent.vote.chosen")
                     : s.Own && v.Phase != StairPhase.Rising ? _text.Get("descent.vote.yours") : "";
        c.Badge.Visible = c.Badge.Text.Length > 0;
        RunHud.SetInk(c.Badge, s.Chosen ? Met : Gold);
        // Each card has its own style box from NewCard, so changing it here affects only this
        // card.
        var frame = (StyleBoxFlat)c.Box.GetThemeStylebox("panel");
        // The unmarked ring matches the border NewCard starts with, so an unmarked card looks as
        // it did when built.
        var ring = s.Chosen ? Met : s.Own ? Gold : new Color(1f, 1f, 1f, 0.16f);
        int edge = s.Chosen || s.Own ? 2 : 1;
        if (frame.BorderColor != ring) frame.BorderColor = ring; // only touch the style box when the value changes
        // All four widths are always set together, so checking the top width stands for all of
        // them.
        if (frame.BorderWidthTop != edge) frame.SetBorderWidthAll(edge);
    }

    static Card NewCard(Control row, int k)
    {
        var box = new PanelContainer { Name = "Stair" + k.ToString(CultureInfo.InvariantCulture), CustomMinimumSize = new Vector2(CardWidth, 0), MouseFilter = MouseFilterEnum.Ignore };
        var b = new StyleBoxFlat { BgColor = new Color(0f, 0f, 0f, 0.28f), BorderColor = new Color(1f, 1f, 1f, 0.16f) };
        b.SetBorderWidthAll(1);
        b.SetCornerRadiusAll(6);
        b.SetContentMarginAll(8);
        box.AddThemeStyleboxOverride("panel", b);
        row.AddChild(box);
        var c = new VBoxContainer { Name = "Lines", MouseFilter = MouseFilterEnum.Ignore };
        c.AddThemeConstantOverride("separation", 2);
        box.AddChild(c);
        var badge = RunHud.Line(c, "Badge", Gold, 11);
        var head = RunHud.Line(c, "Head", P.Cream, 14);
        var route = RunHud.Line(c, "Route", Ink, 13);
        var note = RunHud.Line(c, "Note", Ink, 11);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A wrapping label asks for no width of its own; 230 − 20 = 210 gives it one inside the
        // card's 8-pixel margins.
        note.CustomMinimumSize = new Vector2(CardWidth - 20, 0);
        var embers = RunHud.Line(c, "Embers", Gold, 12);
        var who = RunHud.Line(c, "Who", P.Cream, 12);
        who.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        who.CustomMinimumSize = new Vector2(CardWidth - 20, 0);
        return new Card(box, head, route, note, embers, who, badge);
    }
}
