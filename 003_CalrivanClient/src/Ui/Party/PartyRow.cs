// PartyRow — one party portrait strip member, built from a
// PartyMemberView. The rendering contract: name, health fill, and a
// [Leader] mark, with an offline/self and a ready-check answer state
// besides. The Calrivan X.2.13 scene kit shows a party member's name,
// health bar and leader marker — pinned headlessly: this row is the
// member's state, and the renderer draws exactly `Health`,
// `Leader` and the ready flag.
//
// A pure value; the view-model below builds one per member, ≤ 4
// wide (the run's 4-player cap).


namespace Calrivan.Client.Ui.Party;

/// <summary>
/// One party member as the portrait strip shows him.
/// </summary>
/// <param name="Id">Server member id (the act-on target).</param>
/// <param name="Name">Shown name.</param>
/// <param name="Health">Health 0..1 for the fill bar (1 = full).</param>
/// <param name="HealthText">"current/max" for the numeric readout.</param>
/// <param name="Leader">Carries the leader mark.</param>
/// <param name="Online">Still connected (false renders a
/// disconnected-grey mark rather than hiding the member).</param>
/// <param name="IsSelf">This row is the local player.</param>
/// <param name="Ready">The ready-check answer shown on this member's
/// line (null = not asked). State only; the renderer decides there
/// is no colour or animation contract to pin.</param>
/// <param name="HealthKnown">The health figures are REAL (this member
/// is in this client's world). False when he is in another place, so
/// he is still announced but his health is not fabricated: the fill
/// empties and the readout says so rather than showing a fake 0/0.
/// [PARTY]DE.1: the portrait rests on the ANNOUNCEMENT, independent of
/// who can see whom, and a member in another place must not have a
/// health double built from zeroes.</param>
/// <param name="Down">He is DOWN read authoritatively
/// (<see cref="PartyMemberView.Down"/>), independent of the fill
/// colour — a wired client can't poll a remote actor's down state, so
/// without this flag the AiStand-clears-waypoints revive (HealthBridge)
/// leaves a ghost portrait showing him down forever. [PARTY]DE.1.1.</param>
/// <param name="PlaceKey">The level he is in
/// (<see cref="PartyMemberView.PlaceKey"/>), or "" when he is with this
/// client / unknown. The view-model shows it as a suffix so a
/// fog-hidden member's row stays a directed guide and stops reading
/// like a stale last-known position. [PARTY]DE.1.2.</param>
public sealed record PartyRow(string Id, string Name, float Health, string HealthText,
    bool Leader, bool Online, bool IsSelf, ReadyAnswer? Ready,
    bool HealthKnown = true, bool Down = false, string PlaceKey = "");
