/*
 * Exercises InteractionArbiter on its own: Build makes a fresh arbiter with nine candidates whose
 * Query, Act, Clear and Forward hooks read or write this probe's fields, and each scenario then
 * calls Step by hand and reports counters and logs as a space-separated key=value string. Step
 * gets a flag that is false on the tick the comments call locked, a press flag and a rising time
 * value. Every public scenario starts with Build, so none sees another's state.
 */
using GCol = System.Collections.Generic;
using System.Linq;
using System;
using Godot;
using GArr = Godot.Collections.Array;
using GDict = Godot.Collections.Dictionary;
using Godot.Bridge;
using Godot.NativeInterop;
using Calrivan.Client.Instance;

namespace Calrivan.Client.Tests
{
    /// Drives the real interaction arbiter with nine prompts, outside _Process.
    /// Each prompt's line is its own Label, and the only real nodes are those labels.
    public partial class ArbiterProbe : Node
    {
        /// The nine prompts and their priorities.
        private static readonly (string Name, int Priority, bool Forward, bool Repeat)[] Slots =
        {
            ("talk", 80, false, false), ("chest", 30, false, false),
            ("revive", 10, true, true), ("board", 70, false, false),
            ("pile", 40, false, false), ("dungeon", 50, false, false),
            ("portal", 20, false, false), ("quest", 60, false, false),
            ("player", 95, true, false),
        };
        /// <summary>
        /// Names whose Query currently returns true; scenarios add and remove names here to switch
        /// prompts on and off.
        /// </summary>
        private readonly GCol.HashSet<string> _on = new GCol.HashSet<string>();
        /// <summary>
        /// Log of Act calls in order, with "+" appended when the press is not an edge, e.g. a held
        /// press on portal logs "portal+".
        /// </summary>
        private readonly GCol.List<string> _acts = new GCol.List<string>();
        /// <summary>
        /// Counts calls to the arbiter-level Forward hook.
        /// </summary>
        private int _forwards;
        /// <summary>
        /// Counts calls to any candidate's Clear hook.
        /// </summary>
        private int _clears;
        /// <summary>
        /// Shared labels keyed by line name; several candidates can point at the same label.
        /// </summary>
        private readonly GCol.Dictionary<string, Label> _lines = new GCol.Dictionary<string, Label>();
        private InteractionArbiter _arbiter = new InteractionArbiter();

        private void Build()
        {
            // Replaces the arbiter so no candidates or held state carry over between scenarios.
            _arbiter = new InteractionArbiter { Forward = (_) => _forwards++ };
            _on.Clear();
            _acts.Clear();
            _forwards = 0;
            _clears = 0;
            // The labels are never added to the scene tree, so they are freed explicitly here and
            // in _ExitTree.
            foreach (var old in _lines.Values) old.Free();
            _lines.Clear();
            foreach (var (name, priority, forward, repeat) in Slots)
            {
                // Maps nine names onto five labels: chest and pile share "chest", revive, portal
                // and player keep their own, and talk, board, dungeon and quest share "interact".
                var line = name is "chest" or "pile" ? "chest"
                    : name is "revive" or "portal" or "player" ? name : "interact";
                if (!_lines.TryGetValue(line, out var label))
                {
                    label = new Label { Name = line, Visible = false };
                    _lines[line] = label;
                }
                _arbiter.Add(new PromptCandidate
                {
                    Name = name,
                    Priority = priority,
                    Prompt = label,
                    Forward = !forward,
                    Repeat = repeat,
                    Clear = () => _clears++,
                    Query = () => _on.Contains(name),
                    Label = () => "use " + name,
                    Act = press => _acts.Add(name + (press.Edge ? "" : "+")),
                });
            }
        }

        /// Win order: each round's winner leaves the board until it is empty,
        /// with the number of clears alongside.
        public string WinnerOrder()
        {
            Build();
            foreach (var slot in Slots) _on.Add(slot.Name);
            var order = new GCol.List<string>();
            // Runs ten rounds for nine slots, so the final round steps with nothing on and records
            // "none" when Winner is null.
            for (var round = 0; round <= Slots.Length; round++)
            {
                _arbiter.Step(true, false, 0);
                var winner = _arbiter.Winner;
                order.Add(winner?.Name ?? "none");
                // Removing the winner from _on makes its Query false on the next round.
                if (winner != null) _on.Remove(winner.Name);
            }
            return $"order={string.Join(",", order)} clears={_clears}";
        }

        /// The winner's own verb on its own presses and nothing else's.
        public string OnePressOneAct()
        {
            Build();
            _on.Add("portal");
            _on.Add("talk");
            _arbiter.Step(true, false, 0);
            var shown = string.Join(",", Shown());
            // Spaces become underscores so the label text stays one token in the space-separated
            // result.
            var text = _lines["portal"].Text.Replace(' ', '_');
            // Five pressed ticks at times 16, 32, 48, 64 and 80.
            for (var tick = 1; tick <= 5; tick++) _arbiter.Step(true, true, tick * 16);
            var acts = string.Join(",", _acts);
            var forwards = _forwards;
            // A tick without a press, then a press again.
            _arbiter.Step(true, false, 100);
            _arbiter.Step(true, true, 116);
            return $"shown={shown} text={text} acts={acts} forwards={forwards}"
                + $" again={string.Join(",", _acts)} forwards2={_forwards}";
        }

        /// Revive's own forward, on its own press, with others' presses never
        /// reaching it.
        public string KeepsAndLocks()
        {
            Build();
            _on.Add("revive");
            _on.Add("chest");
            for (var tick = 0; tick < 3; tick++) _arbiter.Step(true, true, tick * 16);
            var acts = string.Join(",", _acts);
            var forwards = _forwards;
            // The line clears; a press on the empty line.
            _arbiter.Step(true, false, 64);
            // Counters are reset after the clearing tick so the following press on the empty line
            // is measured alone.
            _on.Clear();
            _acts.Clear();
            _forwards = 0;
            _arbiter.Step(true, true, 80);
            var emptyForwards = _forwards;
            var emptyActs = _acts.Count;
            // A pressed but locked tick, and what the panel shows then.
            _arbiter.Step(true, false, 96);
            _on.Add("chest");
            // Only forwards from the locked tick are counted from here; _acts keeps its empty
            // state from the reset above.
            _forwards = 0;
            _arbiter.Step(false, true, 112);
            var lockedShown = string.Join(",", Shown());
            return $"revive={acts} fwd={forwards} none_fwd={emptyForwards}"
                + $" none_acts={emptyActs} locked_shown={lockedShown} locked_fwd={_forwards}"
                + $" locked_acts={_acts.Count}";
        }

        /// The player prompt against the talk prompt: the first winner, then the
        /// survivor's presses once talk leaves.
        public string PlayerLast()
        {
            Build();
            _on.Add("player");
            _on.Add("talk");
            _arbiter.Step(true, false, 0);
            var gemFirst = _arbiter.Winner?.Name ?? "none";
            _on.Remove("talk");
            for (var tick = 1; tick <= 3; tick++) _arbiter.Step(true, true, tick * 16);
            return $"first={gemFirst} acts={string.Join(",", _acts)} fwd={_forwards}";
        }

        public string KeptOutside()
        {
            Build();
            var keeps = true;
            // The captured local lets the scenario end the keep by setting keeps to false; no
            // candidate is on, so any forward comes from the arbiter itself.
            _arbiter.KeepWhile(() => keeps);
            _arbiter.Step(true, true, 0);
            var kept = _forwards;
            _arbiter.Step(true, false, 16);
            keeps = false;
            _arbiter.Step(true, true, 32);
            // Subtracting the kept count leaves only forwards that happened after the keep was
            // released.
            return $"kept_fwd={kept} let_fwd={_forwards - kept}";
        }

        private GCol.List<string> Shown()
        {
            var shown = new GCol.List<string>();
            foreach (var (line, label) in _lines) if (label.Visible) shown.Add(line);
            // Ordinal sort gives a fixed order regardless of dictionary enumeration order.
            shown.Sort(StringComparer.Ordinal);
            return shown;
        }

        public override void _ExitTree()
        {
            foreach (var label in _lines.Values) label.Free();
            _lines.Clear();
        }
    }
}
