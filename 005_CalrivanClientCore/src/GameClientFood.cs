using System;
using System.IO;
using Obririx.Net;
using Calrivan.World.Ports;
using Calrivan.Protocol;
using Calrivan.World;

namespace Calrivan.ClientCore;

/// <summary>Item use: the client's food catalog, the eat edge for a bag slot, and the food
/// state the server announces.</summary>
public sealed partial class GameClient
{
    /// <summary>The consumables this client knows. Built once from the shipped content.</summary>
    public FoodBook FoodDefs { get => _foodBook ?? (_foodBook = ShippedFood()); init => _foodBook = value; }
    /// <summary>
    /// Built lazily on the first read of FoodDefs, unless a value was supplied through init.
    /// </summary>
    static Calrivan.World.Ports.FoodBook ShippedFood()
    {
        try
        {
            // Only the three listed exception types are caught; any other propagates out of
            // FoodDefs.
            return new FoodBook(
                HgContent.Shipped.All<FoodDef>("food"),
                HgContent.Shipped.All<BuffDef>("food"));
        }
        catch (Exception e) when (e is IOException or FormatException or InvalidOperationException)
        {
            return FoodBook.Empty; // unreadable content leaves the catalog empty
        }
    }

    /// <summary>The most recent food state from the server (default until the first one lands).</summary>
    public FoodStatePacket LastFoodState { get; private set; }

    /// <summary>How many FoodState packets this client has received.</summary>
    public int FoodStateCount { get; private set; }

    /// <summary>Arm the eat edge for a bag slot, riding the next input tick; returns false before
    /// the welcome or for an out-of-range slot. The server judges the edge and announces the buff;
    /// the client holds no optimistic state.</summary>
    public bool RequestEat(int bagSlot)
    {
        // Valid slots run from 0 to BagSlots − 1.
        if (!Welcomed || bagSlot < 0 || bagSlot >= BagSlots) return false;
        // Action 9 shares the single pending action slot with the fish press, so the last request
        // made before a tick is the one sent.
        _pendActionId = 9;
        _pendActionArg = (byte)bagSlot;
        // Eating carries no view time.
        _pendActionView = 0;
        return true;
    }

    void OnFoodState(ReadOnlySpan<byte> data)
    {
        LastFoodState = Packet.Read<FoodStatePacket>(data);
        FoodStateCount++;
    }
}
