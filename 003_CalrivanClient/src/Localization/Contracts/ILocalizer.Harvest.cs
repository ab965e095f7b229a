using System.Collections.Generic;

namespace Calrivan.Client.Localization.Contracts;

/// <summary>A source of translatable strings for the PO template.</summary>
public interface IStringSource
{
    /// <summary>
    /// The harvester drops entries with empty text.
    /// </summary>
    IEnumerable<ExtractedString> ExtractStrings();
}

/// <summary>Combines strings exposed by typed sources into one PO template.</summary>
public interface ICatalogueHarvester
{
    void Add(IStringSource source);

    /// <summary>
    /// This returns the whole template text, with the header entry first.
    /// </summary>
    string WritePot();
}
