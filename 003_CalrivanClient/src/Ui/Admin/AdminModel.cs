using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Admin;

/// <summary>One picker entry the player taps: what goes on the wire, what it reads as.</summary>
public readonly record struct AdminChoice(string Id, string Name);

/// <summary>
/// The admin console's data and its only opinions about the game: which commands exist,
/// which items stack how far, what the world-day strings are, and how to read back the one
/// answer a command has, which is a whisper from <see cref="AnswerName"/>.
///
/// It is pure on purpose: it holds an injected way to send and nothing else, so the panel's
/// behaviour is provable headless by recording what it would have sent, without a socket or
/// a scene in sight.
/// </summary>
public sealed class AdminModel
{
    /// <summary>The login the server whispers the request's one answer back as.</summary>
    public const string AnswerName = "Admin";

    /// <summary>
    /// This is the only way out. The model holds no socket, so tests can pass in a recorder.
    /// </summary>
    private readonly Func<string, ushort> _send;

    /// <param name="send">
    /// Send what the player typed and read back the lines it made: <c>Client.SendChat</c>,
    /// or a recorder under test. <c>0</c> is a refusal.
    /// </param>
    public AdminModel(Func<string, ushort> send) => _send = send ?? throw new ArgumentNullException(nameof(send));

    /// <summary>
    /// What the last command said back, whispered as <see cref="AnswerName"/>, and nothing
    /// while no command has been answered this sitting.
    /// </summary>
    public string Answer { get; private set; } = string.Empty;

    /// <summary>
    /// Everything typed this sitting, in order, whether or not it landed: the headless
    /// witness of what the panel asked for.
    /// </summary>
    public List<string> Sent { get; } = new();

    private readonly List<string> _places = new();

    /// <summary>
    /// The one detail answer this console reads itself: the places the last <c>/places</c>
    /// named, so a tap on a name is allowed to take you somewhere. The server's own answer
    /// is for the player to read, and stays the line that was shown; this keeps only what
    /// the next tap needs. Empty until one is asked for, and again for an account that has
    /// named none.
    /// </summary>
    public IReadOnlyList<string> Places => _places;

    /// <summary>Raised when an answer arrives, so the console can show it.</summary>
    public event Action? Changed;

    /// <summary>
    /// This is true from a /places send until the next send of any kind.
    /// </summary>
    private bool _readingPlaces;

    /// <summary>
    /// Send exactly what was typed: the one place arguments are joined is here, so no other
    /// line can drift from the form the server answers to.
    /// </summary>
    /// <returns>Whether the socket took it; a closed one returns <c>false</c>.</returns>
    public bool Send(string command)
    {
        // Every send resets this flag, so any other command ends the places reading, and only the
        // exact text "/places" starts it; arguments or spaces around it do not.
        _readingPlaces = command == "/places";
        // The command is recorded before it is sent, so refused or unsent commands still appear in
        // Sent.
        Sent.Add(command);
        // The delegate returns how many lines the command made, and 0 is a refusal, so any
        // non-zero count counts as taken.
        return _send(command) != 0;
    }

    /// <summary>Set the world to a time of its day; the names are <see cref="Times"/>.</summary>
    public bool SetTime(string when) => Send("/time " + when);

    /// <summary>Set your level, which also sets the monsters' rank with it.</summary>
    public bool SetLevel(int level) => Send("/level " + Num(level));

    /// <summary>Set the level of one named skill.</summary>
    public bool SetSkill(string skill, int level) => Send("/skill " + skill + " " + Num(level));

    /// <summary>Hand yourself items, loose and measured in their own units.</summary>
    public bool Give(string item, int count) => Send("/give " + item + " " + Num(count));

    /// <summary>Go to somewhere by name: a landmark, one of your own, or one a player shared.</summary>
    public bool Teleport(string target) => Send("/tp " + target.Trim());

    /// <summary>Go to a metre on the ground, rather than to a place it knows by name.</summary>
    public bool TeleportTo(int xM, int yM) => Send("/tp " + Num(xM) + " " + Num(yM));

    /// <summary>Ask for the places you have named, whispered back as the one admin line.</summary>
    public bool ListPlaces() => Send("/places");

    /// <summary>Put monsters around you; up to <see cref="MaxSpawn"/> of them.</summary>
    public bool Spawn(string monster, int count) => Send("/spawn " + monster + " " + Num(count));

    /// <summary>Bring yourself back to full.</summary>
    public bool Heal() => Send("/heal");

    /// <summary>
    /// Enter a dungeon you have built with <c>!dungeon</c>, at a tier
    /// (<see cref="Tiers"/>), or the one to warm up in with <c>name</c> empty.
    /// </summary>
    public bool EnterDungeon(string name, string tier) =>
        Send(name.Trim().Length == 0 ? "/dungeon" : "/dungeon " + name.Trim() + " " + tier);

    /// <summary>
    /// Read the one answer the server owes a command, and nothing else: a whisper from
    /// <see cref="AnswerName"/>. Every other line is somebody's public chat, and reading one
    /// as the answer would show the player a stranger's "/spawn void_lord 9999" as if the
    /// server had said it.
    /// </summary>
    public void Take(in ChatLine line)
    {
        // Only an admin whisper sent as AnswerName gets past this check. System lines are dropped
        // first, even if their other fields match.
        if (line.IsSystem || line.Kind != ChatKind.Admin || line.Name != AnswerName)
        {
            return;
        }

        var text = line.Text;

        // The places list is more than one line, and the prefix is its own (`Places:`),
        // so it cannot arrive through the generic path below. Its entries are read here,
        // where they belong, instead of being fished out of the chat the console left.
        if (_readingPlaces && text.StartsWith("Places:", StringComparison.Ordinal))
        {
            // The list is cleared first so a repeated /places replaces the old names instead of
            // adding to them. Duplicate names within one answer are still kept.
            _places.Clear();
            AddPlaces(text["Places:".Length..]);
        }
        else if (_readingPlaces && _places.Count > 0 && !text.Contains('.', StringComparison.Ordinal))
        {
            // A name the server could not fit on a line is not an answer worth showing as
            // one: it continues the list, which is exactly what it is put here to remember.
            // The rest of the console's errors are still sentences, so they fall through.
            AddPlaces(text);
        }
        else
        {
            Answer = text;
        }

        // This fires for every admin line that gets through, including header and continuation
        // lines that leave Answer unchanged.
        Changed?.Invoke();
    }

    private void AddPlaces(string words)
    {
        // Empty entries are dropped, so the space after "Places:" and any doubled spaces add no
        // blank names. For example, "Places: home  mine" gives "home" and "mine".
        foreach (var place in words.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            _places.Add(place);
        }
    }

    /// <summary>Every skill the shipped content knows by name.</summary>
    public static AdminChoice[] Skills() => HgContent.Shipped.All<SkillDef>("skills")
        .Select(s => new AdminChoice(Bare(s.Id), Bare(s.Id).Replace('_', ' ')))
        .OrderBy(c => c.Id, StringComparer.Ordinal).ToArray();

    /// <summary>Every monster the shipped content knows by name.</summary>
    public static AdminChoice[] Monsters() => HgContent.Shipped.All<MonsterSpeciesDef>("monsters")
        .Select(s => new AdminChoice(Bare(s.Id), Bare(s.Id).Replace('_', ' ')))
        .OrderBy(c => c.Id, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The items a player could be given, optionally narrowed by a filter that matches the
    /// name rather than the id, for the same reason the chest's list does: names are words,
    /// ids are how they are wired.
    /// </summary>
    public static AdminChoice[] Items(string filter, Func<ItemDef, string> name)
    {
        // Trimming means a filter of only spaces matches every item, the same as an empty one.
        var f = filter.Trim();
        // Items with the same name, ignoring case, are ordered by id, so the list comes out in the
        // same order every time.
        return HgContent.Shipped.All<ItemDef>("loadout")
            .Select(d => new AdminChoice(Bare(d.Id), name(d)))
            .Where(c => f.Length == 0 || c.Id.Contains(f, StringComparison.OrdinalIgnoreCase)
                || c.Name.Contains(f, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// How far a stack of this item reads, which is all the console needs it for: the server
    /// clamps a spawn to its stacking limit rather than refusing the request, and a clamp the
    /// player cannot see is a number that changed under them. <c>1</c> for an item the
    /// content does not know.
    /// </summary>
    public static int StackMax(string item) =>
        HgContent.Shipped.All<ItemDef>("loadout")
            .FirstOrDefault(d => Bare(d.Id) == item)?.StackMax ?? 1;

    /// <summary>An id's own name, which is the form the console sends back down the wire.</summary>
    public static string Bare(string id) => id[(id.IndexOf(':') + 1)..];

    /// <summary>One of these times of day.</summary>
    public static readonly string[] Times = { "dawn", "morning", "noon", "dusk", "night", "midnight" };

    /// <summary>
    /// The three dungeon tiers, in the words the server's command takes. They are the
    /// content the picker draws from, not a transcription of its parser.
    /// </summary>
    public static readonly string[] Tiers = { "normal", "hard", "first" };

    /// <summary>The largest number of live monsters a remote asks to be near.</summary>
    public const int MaxSpawn = 8;

    /// <summary>
    /// Invariant culture keeps the number free of group separators and local digits, so 1000 is
    /// always sent as "1000" and -5 as "-5".
    /// </summary>
    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}
