using Godot;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Onboarding;
using Calrivan.Client.Ui.Onboarding.Model;

namespace Calrivan.Client.Tests;

/// Test-only handle on the onboarding tutorial, driven by walkthroughs.
/// Reset/Dismiss drive the tutorial's own API.
public partial class OnboardingProbe : Node
{
	/// <summary>
	/// Set only by a successful Attach; every other member assumes Attach returned true first.
	/// </summary>
	private OnboardingPart _part = null!;
	private ClientShell _shell = null!;

	/// True once the onboarding part is sitting under the shell.
	public bool Attach(Node shell)
	{
		if (shell is not ClientShell s) return false;
		var part = s.Context.Service<OnboardingPart>();
		// A part without its card counts as not ready, and the fields keep their old values.
		if (part == null || part.Card == null) return false;
		_shell = s;
		_part = part;
		return true;
	}

	public string SettingsPath() => _shell.Context.Settings.FilePath;

	/// Resets the onboarding settings and saves them — the tutorial runs again.
	public void Reset()
	{
		_shell.Context.Settings.Update(s => s.With(Game.OnboardingSettings.Default));
		// Save follows Update so that the reset values are the ones written.
		_shell.Context.Settings.Save();
	}

	public void Dismiss() => _part.DismissCard();

	public void InWorld(bool on) => _part.FakeInWorld = on;

	/// <summary>
	/// Replaces any earlier fake outright, so counts set by the two methods below are lost.
	/// </summary>
	public void Signals(bool down, int loot, bool vendor) =>
		_part.FakeSignals = new OnboardingSignals(true, down, loot, vendor, 0, 0);

	/// <summary>
	/// With no fake yet this starts from default signals; other fields are kept and InWorld is
	/// forced true.
	/// </summary>
	public void Unguardables(int seen) =>
		_part.FakeSignals = _part.FakeSignals.GetValueOrDefault() with { InWorld = true, Unguardables = seen };

	public void FireNearBow(int seen) =>
		_part.FakeSignals = _part.FakeSignals.GetValueOrDefault() with { InWorld = true, FireNearBow = seen };

	public void Arrive(string placeId) => _part.OnArrived(placeId);

	/// Fakes the datalog. An empty id means no source — the pre-datalog state.
	public void Quest(string questId, int step)
	{
		if (string.IsNullOrEmpty(questId)) _part.FakeQuests = null;
		else _part.FakeQuest(questId, step);
	}

	/// Runs the hint and arrival notices to their end and gone.
	public void FinishNotices()
	{
		// One large step of 100 runs each notice past its end; an absent notice is skipped.
		_part.Hint?.Step(100f);
		_part.Arrival?.Step(100f);
	}

	public string State() => _part.Probe();
	public string Rows() => _part.Card?.RowsText ?? "";
	public int ArrivalCount() => _part.Arrival?.Count ?? 0;

	/// Where the objective is shown: the minimap pin, whether the minimap face
	/// drew it, the region map's objective, and the tutorial's target.
	/// The minimap's children are reached from it so their shape stays private.
	public string Marks()
	{
		var mini = _shell.Context.Service<MinimapPart>()?.Map;
		var pins = mini?.FindChild("Pins", true, false) as MinimapPins;
		var canvas = _shell.Context.Service<RegionMapPart>()?.Screen?.Canvas;
		var face = mini?.FindChild("Map", true, false) as MinimapCanvas;
		return
			$"pin={pins?.ObjectivePin ?? ""} face={face?.ObjectiveDrawn ?? false}"
			+ $" region={(canvas?.Objective is { } o ? $"{o.X:0.0},{o.Y:0.0}" : "")}"
			+ $" target={(_part.Target is { } t ? $"{t.X},{t.Y}" : "")}";
	}
}
