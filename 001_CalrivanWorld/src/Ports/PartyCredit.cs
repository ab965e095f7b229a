using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Credit shared with party members standing near a point.
public static class PartyCredit
{
    /// credit_range: players within 96 u of the point.
    public const int RangeMm = 96000;

    /// Appends every player within range of <paramref name="x"/>,<paramref name="y"/>
    /// who shares a party with one already credited, once apiece.
    public static void AddPartyNear(
        IBodyView bodies,
        IPartyView party,
        List<EntityId> credited,
        int x,
        int y)
    {
        // Fixed before the scan, so only the original earners' parties count and players added
        // here never pull in their own parties.
        int earners = credited.Count;

        // None of the credited is in a party: nobody to add.
        if (!AnyInParty(party, credited, earners)) return;

        ReadOnlySpan<int> players = bodies.PlayerIndices;
        for (int n = 0; n < players.Length; n++)
        {
            int i = players[n];
            // The current generation keeps the id and the party lookup on the slot's present
            // occupant.
            uint gen = bodies.Generation[i];
            uint p = party.PartyOf(i, gen);
            // A party of 0 means no party; such players are never added.
            if (p == 0 || !BodyRange.Within(bodies, i, x, y, RangeMm)
                || !InParty(party, credited, earners, p)) continue;
            var id = new EntityId((uint)i, gen);
            // Contains keeps each player once even if already credited.
            if (!credited.Contains(id)) credited.Add(id);
        }
    }

    /// <paramref name="earners"/>: how many of the credited were there before the scan.
    private static bool AnyInParty(IPartyView party, List<EntityId> credited, int earners)
    {
        for (int c = 0; c < earners; c++)
            if (party.PartyOf((int)credited[c].Index, credited[c].Generation) != 0) return true;
        return false;
    }

    private static bool InParty(IPartyView party, List<EntityId> credited, int earners, uint p)
    {
        for (int c = 0; c < earners; c++)
            if (party.PartyOf((int)credited[c].Index, credited[c].Generation) == p) return true;
        return false;
    }
}
