using Godot;
using Godot.Bridge;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Craft;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>
/// The bench's driver. Part-to-part is the only boundary crossing (house style, <see cref="Ui.Character.CharacterProbe"/>
/// does the same): the shell's container hands back the two siblings' own instances, the probe wires a
/// <see cref="FakeCraftSource"/> into the bench and (for Take) reads its ledger.
/// </summary>
public partial class BenchProbe : Node
{
    /// <summary>
    /// All three stay null until Attach returns true. Every member except Sheet uses them without a
    /// null check.
    /// </summary>
    BenchPart _part;
    InventoryPart _inventory;
    FakeCraftSource _source;

    /// <summary>Late-binds the siblings. False until the shell has rebuilt this frame — the switcher's first sight.</summary>
    public bool Attach(Node shell)
    {
        // Nothing is assigned on false, so the caller can retry every frame.
        if (shell is not ClientShell cs || cs.Context.Service<BenchPart>() is not { } bench) return false;
        this._part = bench;
        // Each successful Attach installs a fresh source, so Held, Renders and Salvages start
        // over.
        this._source = new FakeCraftSource();
        this._part.UseSource(this._source);
        // The inventory is optional. Attach still succeeds without it, and Sheet then reports
        // "closed".
        this._inventory = cs.Context.Service<InventoryPart>();
        this._inventory?.UseSource(new FakeInventorySource());
        return true;
    }

    /// <summary>What the source reports as within reach: anvil/crucible/workbench/forge/ground/"".</summary>
    public void StationNear(string station) => this._source.StationNear = station.Length == 0 ? 0 : ContentId.Hash(station);

    /// <summary>Simulates the meter running: "now" is <paramref name="ms"/> into the open step.</summary>
    public void SetPhase(long ms) => this._source.NowMs = (uint)(this._source.Step is { } s ? s.MeterStartMs : 0) + ms;

    /// <summary>LMB-as-input: advances the open step. The caller frees the meter phase first (<see cref="SetPhase"/>, ≥ PauseAfterMs).</summary>
    public void BatchStep() => this._source.BatchStep();

    public void SetXp(string skill, int xp) => this._source.SetXp(skill, xp);

    /// <summary>
    /// Held looks items up by hashed id, while Give passes the name on unhashed.
    /// </summary>
    public int Held(string item) => this._source.Held(ContentId.Hash(item));
    public void Give(string item, int count) => this._source.Give(item, count);

    public void OpenRenderer() => this._part.OpenRenderer(7);
    public int Renders() => this._source.Renders;
    public int Salvages() => this._source.Salvages;

    /// <summary>The bench's current read of the book, as the panel would show it.</summary>
    public string State() => this._part.StateText();

    /// <summary>Every authored painted-ink color on the bench's open book — "" when clean (<seealso cref="RowInk"/>).</summary>
    public string Ink() => RowInk.Check(this._part.Book);

    /// <summary>
    /// The inventory window the switcher stacked over the book — "closed", or its trade sheet's seal.
    /// What the walk's ESC sees before ESC's own pops have closed it.
    /// </summary>
    public string Sheet() => this._inventory?.Window?.Sheet.StateText() ?? "closed";
}
