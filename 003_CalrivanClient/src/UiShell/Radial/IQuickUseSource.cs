/*
 * Declares a quick-use source that lists entries per ring id, looks up and uses an entry by id,
 * and raises Changed.
 */
using System;
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Radial;

public interface IQuickUseSource
{
    public const string RootRing = "";

    IReadOnlyList<QuickUseEntry> Ring(string ringId);

    QuickUseEntry Entry(string id);

    bool Use(string id);

    event Action Changed;
}
