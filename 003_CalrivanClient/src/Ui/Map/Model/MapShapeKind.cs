/*
 * Four map shape kinds as a plain enum; Building is zero.
 */
namespace Calrivan.Client.Ui.Map.Model;

public enum MapShapeKind { Building, Room, Rock, Ledge }
