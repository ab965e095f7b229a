using System.Collections.Generic;

namespace Calrivan.Client.Ui.Party;

/// <summary>One party member.</summary>
public sealed record PartyMemberView(
    string Id,
    string Name,
    int Health,
    int HealthMax,
    bool Leader,
    bool Online,
    bool IsSelf,
    /// <summary>
    /// False until the server has been asked for the figure (the Look
    /// preview). Health reads 0 out of 0 while this is false because it is
    /// unknown, not because it is empty.
    /// </summary>
    bool HealthKnown = true,
    /// <summary>Down but present – the badge, distinct from offline by name.</summary>
    bool Down = false,
    /// <summary>
    /// Where in the world they are, as a presence key. Resolved to a display
    /// name where the data source knows it; the UI shows the key otherwise.
    /// </summary>
    string PlaceKey = "");

/// <summary>One worn piece on an inspected member.</summary>
public sealed record InspectPiece(
    string SlotKey,
    string NameKey,
    /// <summary>Empty when the piece carries no band.</summary>
    string BandKey = "",
    /// <summary>Empty unless the maker is known and saying so is wanted.</summary>
    string MakerName = "");

/// <summary>What a party member's gear says.</summary>
public sealed record InspectView(
    string MemberId,
    string Name,
    bool Found,
    int Level,
    IReadOnlyList<InspectPiece> Pieces);

/// <summary>An invitation waiting to be answered.</summary>
public sealed record PartyInviteView(string From, int Members);
