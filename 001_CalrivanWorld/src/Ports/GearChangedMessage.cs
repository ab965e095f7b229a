/*
 * Message record that carries a GearStats value when gear changes.
 */
namespace Calrivan.World.Ports;

public readonly record struct GearChangedMessage(GearStats Gear);
