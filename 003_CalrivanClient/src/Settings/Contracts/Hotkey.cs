using System;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// One global shortcut the overlay registers – an action id and the function
/// it calls when the shortcut is pressed. Pure data: the overlay is handed this
/// callback rather than naming the client's types.
/// </summary>
public sealed record Hotkey(string ActionId, Action Callback);
