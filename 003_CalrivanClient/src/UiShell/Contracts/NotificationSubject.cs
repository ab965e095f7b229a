using System;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// Data a Notification can point at, without letting this client-core layer
/// depend upon concrete windows or the overlay shell. <paramref name="CreateWindow"/>
/// builds the window whose identity is <paramref name="WindowId"/>.
/// </summary>
public sealed record NotificationSubject(
    string WindowId,
    Func<IWindowContent> CreateWindow);
