using System.Collections.Generic;
using System.Globalization;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Talents.Model
{
    public static class TalentText
    {
        /// <summary>
        /// Colons become dots in the key, so "a:b" maps to "talent.a.b".
        /// </summary>
        public static string NameKey(string id) => "talent." + id.Replace(':', '.');
        public static string DescKey(string id) => NameKey(id) + ".desc";

        /// <summary>Maps a refusal code to its ui.talents.reject string key.</summary>
        public static string RejectKey(string code) => code switch
        {
            "talent.level" or "talent.gate" or "talent.rank" or "talent.no-points"
                or "talent.in-fight" or "talent.cooldown" or "talent.in-dungeon"
                or "talent.bad" => "ui.talents.reject." + code,
            _ when code.Contains("coin", System.StringComparison.Ordinal)
                || code.Contains("wallet", System.StringComparison.Ordinal) => "ui.talents.reject.coins",
            _ => "ui.talents.reject.other"
        };
    }

    /// <summary>One talent node as the talents screen shows it.</summary>
    public readonly record struct TalentNodeView(uint Node, string Id, int Tier,
        bool Active, int Rank, int Ranks, bool Open, bool CanRank, bool Castable)
    {
        public bool Learned => Rank > 0;
        public bool AnyWeapon { get; init; }
    }

    public sealed record TalentTierView(int Tier, int Level, int Points, bool Open,
        IReadOnlyList<TalentNodeView> Nodes);

    public readonly record struct TalentTreeTab(string Id, int Spent, string? NeedsKey = null);

    /// <summary>The talents screen's immutable view of one snapshot:
    /// the talent book for defs and refusals, the talent state for the builds,
    /// the local avatar's level, current tree and build-switch cooldown.</summary>
    public sealed class TalentsModel
    {
        /// <summary>The equipped weapon's rune names by socket; null leaves the default labels.</summary>
        public IReadOnlyList<string>? WeaponRunes { get; private init;}

        private TalentsModel(TalentBook book, TalentStatePacket state,
            int level, int tree, long switchMsLeft)
        {
            Book = book;
            State = state;
            Level = level;
            // An out-of-range tab index is pinned to the nearest tree, so 5 with three trees
            // selects index 2. With no trees it becomes 0 and no tiers are built.
            Tree = System.Math.Clamp(tree, 0, System.Math.Max(0, book.Trees.Count - 1));
            SwitchMsLeft = switchMsLeft;
            TalentSlotState slot = state.Slots[state.Active];
            Slot = slot;
            AttributePoints = book.Rules.AttributePointsAt(level);
            TalentPoints = book.Rules.TalentPointsAt(level);
            var tabs = new List<TalentTreeTab>();
            for (int i = 0; i < book.Trees.Count; i++)
            {
                tabs.Add(new TalentTreeTab(book.Trees[i].Id, book.SpentIn(slot, i),
                    Calrivan.Client.Hud.Model.RuneButtonView.NeedsKeyOf(book.Trees[i].CastWeapon)));
            }
            Tabs = tabs;
            var tiers = new List<TalentTierView>();
            if (book.Trees.Count > 0)
            {
                TalentTreeDef def = book.Trees[Tree];
                for (int tier = 1; tier <= def.Tiers; tier++)
                {
                    // A tier beyond the rule lists gets an int.MaxValue requirement, which keeps
                    // it closed for any reachable level or spend.
                    int levelReq = tier <= book.Rules.TierLevels.Count
                        ? book.Rules.TierLevels[tier - 1] : int.MaxValue;
                    int pointsReq = tier <= book.Rules.TierPoints.Count
                        ? book.Rules.TierPoints[tier - 1] : int.MaxValue;
                    // A tier opens only when both the level and the points spent below it in this
                    // tree are met. For example, level 10 and 5 points below.
                    bool open = level >= levelReq && book.SpentBelow(slot, Tree, tier) >= pointsReq;
                    var nodes = new List<TalentNodeView>();
                    // Within a tier, actives come before passives, and each group keeps the tree's
                    // definition order.
                    foreach (TalentNodeKind kind in new[] { TalentNodeKind.Active, TalentNodeKind.Passive })
                    {
                        foreach (TalentNodeDef node in def.Nodes)
                        {
                            // Hidden nodes get no view, so Node() returns null for them.
                            if (node.Tier != tier || node.Kind != kind || node.Hidden) continue;
                            // Open reflects the tier, while CanRank is true only when the book
                            // gives no refusal for this node at this level.
                            nodes.Add(new TalentNodeView(node.Hash, node.Id, tier,
                                Active: kind == TalentNodeKind.Active,
                                Rank: slot.Rank(node.Hash), Ranks: node.Ranks,
                                Open: open, CanRank: book.RankRefusal(slot, node, level) is null,
                                Castable: book.CastOf(node) is not null)
                                { AnyWeapon = node.AnyWeapon });
                        }
                    }
                    tiers.Add(new TalentTierView(tier, levelReq, pointsReq, open, nodes));
                }
            }
            Tiers = tiers;
        }

        public static TalentsModel Of(TalentBook book, TalentStatePacket state,
            int level, int tree, long switchMsLeft,
            IReadOnlyList<string>? weaponRunes = null)
            => new TalentsModel(book, state, level, tree, switchMsLeft) { WeaponRunes = weaponRunes };

        public TalentBook Book { get; }
        /// <summary>The server's state, unchanged; Slot is its active build.</summary>
        public TalentStatePacket State { get; }
        public TalentSlotState Slot { get; }
        public int Level { get; }
        /// <summary>The inspected tree tab (index into Book.Trees).</summary>
        public int Tree { get; }
        public long SwitchMsLeft { get; }
        public int ActiveBuild => State.Active;
        public int AttributePoints { get; }
        /// <summary>
        /// Clamped at zero so an over-spent build reads 0 left rather than a negative count.
        /// </summary>
        public int AttributesLeft => System.Math.Max(0, AttributePoints - Slot.Spread.Total);
        public int TalentPoints { get; }
        public int TalentsLeft => System.Math.Max(0, TalentPoints - Slot.Spent);
        /// <summary>One per tree, in book order.</summary>
        public IReadOnlyList<TalentTreeTab> Tabs { get; }
        public IReadOnlyList<TalentTierView> Tiers { get; }
        public int RefundFee => Book.Rules.RefundFeePerPoint;

        /// <summary>Either build's spent talent and attribute points.</summary>
        public int BuildSpent(int build)
            => State.Slots[build].Spent + State.Slots[build].Spread.Total;

        /// <summary>
        /// Searches only the inspected tree's visible nodes, so a node from another tree gives
        /// null.
        /// </summary>
        public TalentNodeView? Node(uint node)
        {
            foreach (TalentTierView tier in Tiers)
            {
                foreach (TalentNodeView view in tier.Nodes)
                    if (view.Node == node) return view;
            }
            return null;
        }

        /// <summary>One action-bar slot as (name resource, extra): the talent's name,
        /// the equipped weapon's rune name, or the empty/rune fallback.</summary>
        public (string name, string extra) BarLabel(int bar)
        {
            AbilityBinding bind = Slot.Bar[bar];
            if (bind.Kind == AbilityKind.Talent
                && Book.Node(bind.Value) is { } found)
                return (TalentText.NameKey(found.Item1.Id), "");
            // A rune binding names its socket directly, an empty binding uses the bar's default
            // socket, and anything else has none (-1).
            int socket = bind.Kind == AbilityKind.RuneSocket
                ? (int)bind.Value
                : bind.Kind == AbilityKind.Empty ? RuneRules.DefaultSocket(bar) : -1;
            // The rune name is used only when the socket exists in the list and its name is
            // non-empty.
            if (socket >= 0 && WeaponRunes is { Count: > 0 } hexes
                && socket < hexes.Count && hexes[socket].Length > 0)
                return (hexes[socket], "");
            // Rune bindings fall back to a 1-based socket number, so Value 0 shows "1".
            return bind.Kind != AbilityKind.RuneSocket
                ? ("ui.talents.bar_empty", "")
                : ("ui.talents.bar_rune",
                    (bind.Value + 1u).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>0:05-style m:ss readout from a millisecond countdown, rounded up.</summary>
        public static string Clock(long ms)
        {
            // Rounds partial seconds up: 1 ms gives "0:01" and 61000 ms gives "1:01".
            var seconds = (ms + 999) / 1000;
            return $"{seconds / 60}:{seconds % 60:00}";
        }
    }
}
