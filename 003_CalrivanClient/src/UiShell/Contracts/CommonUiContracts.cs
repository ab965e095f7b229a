/*
 * Contracts for the build interface. A builder family fills a list panel with buildable entries
 * and creates a mouse tool from an entry, and it may also supply an options control and
 * presentation text. A registry holds families and opens tabs by family id. Category trees expose
 * their roots and their collapsed ids, and an entry widget binds to and unbinds from an object.
 */
namespace Calrivan.Client.UiShell.Contracts;

using System.Collections.Generic;
using Godot;
using Calrivan.Client.Persistence.Contracts;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;

public enum GridConstraint { Flexible, FixedColumns, FixedRows }

/// <summary>A family of buildable entries with its own list and builder tool.</summary>
public interface IBuilderFamily
{
    string FamilyId { get; }

    string TitleKey { get; }

    void AddItems(IListPanel<BuildableEntry> list);

    IMouseTool CreateBuilder(BuildableEntry entry);
}

public interface IBuilderFamilyOptions
{
    Control CreateOptions(IMouseTool tool, BuildableEntry entry);
}

public interface IBuilderFamilyPresentation
{
    string Subtitle { get; }

    string Info { get; }

    IReadOnlyList<string> LaterCategories { get; }

    string IconId(BuildableEntry entry);
}

public interface IBuilderRegistry
{
    void Register(IBuilderFamily family);

    bool Unregister(string familyId);

    IReadOnlyList<IBuilderFamily> Families { get; }

    IBuilderTab Open(string familyId);
}

public interface IBuilderTab
{
    string FamilyId { get; }

    IListPanel<BuildableEntry> List { get; }

    void RequestRefresh();

    void Select(BuildableEntry entry);

    void NavigateTo(string referenceName);

    bool ShouldMinimize { get; }
}

public interface ICategoryTree
{
    IReadOnlyList<CategoryNode> Roots { get; }

    /// <summary>
    /// Collapsed is exposed as a mutable ISet, so callers change collapse state by editing the set
    /// directly.
    /// </summary>
    ISet<string> Collapsed { get; }
}

public interface IEntryWidget
{
    Control Root { get; }

    object Bound { get; }

    void Bind(object entry);

    void Unbind();
}
