using System;
using System.Collections.Generic;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Lists;

/// <summary>
/// Derives the category tree from the tags an extractor reads off each entry.
///
/// A tag is a path: <c>"building/construction"</c> is the top category
/// <c>"building"</c> plus one child. Paths may omit the top (<c>"security"</c> alone is
/// still a root); two paths sharing a top merge into one node with summed counts.
///
/// The tree is derived, not authored: a category appears exactly when something wears it,
/// so the strip can never offer a row that filters to nothing. Counts are per node and do
/// <b>not</b> roll up — an item tagged <c>"building/construction"</c> counts once on each
/// node of the path; rolling the child's count into its parent would invite summing
/// overlapping rows.
/// </summary>
public sealed class CategoryTree : ICategoryTree
{
    /// <summary>
    /// Empty until the first Rebuild.
    /// </summary>
    public IReadOnlyList<CategoryNode> Roots => _roots;

    /// <summary>
    /// The <see cref="CategoryNode.SubPath"/>s the player has folded shut — folding is a
    /// display affordance, not a filter, so a folded subtree still filters. Public so the
    /// host can persist the set on whatever terms it keeps its UI state.
    /// </summary>
    public ISet<string> Collapsed { get; } = new HashSet<string>(StringComparer.Ordinal);

    private IReadOnlyList<CategoryNode> _roots = Array.Empty<CategoryNode>();

    private static void AddTagPath(SortedDictionary<string, Item> roots, string tag)
    {
        // Nothing or whitespace means "no category" — not an error.
        if (string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        // Split keeps empty segments, so "a//b" and "building/" produce an empty part that is
        // rejected below.
        var level = roots;
        var path = "";
        foreach (var part in tag.Split('/'))
        {
            // "building/" or "a//b" is a bug at the caller, not a category to shrug at.
            if (part.Length == 0)
            {
                // Earlier segments of this tag have already been counted. The throw escapes
                // Rebuild before _roots is assigned, so the previous tree stays in place.
                throw new ArgumentException(
                    "Category paths must contain nonempty segments.");
            }

            // The path accumulates the full prefix: at the second segment of
            // "building/construction" it is "building/construction".
            path = JoinPath(path, part);

            // Lookup is by raw segment, ordinal, within this parent only.
            if (!level.TryGetValue(part, out var item))
            {
                item = new Item(part, path);
                level.Add(part, item);
            }

            // Every node along the path counts the tag once; the same segment under two
            // different parents ("a/error" and "b/error") is two nodes, not one.
            item.Count++;
            // Counts are per tag, not per entry: an entry yielding both "a/b" and "a/c" adds 2 to
            // "a".
            level = item.Children;
        }
    }

    private static string JoinPath(string parent, string part) =>
        parent.Length == 0 ? part : $"{parent}/{part}";

    public void Rebuild<T>(
        IEnumerable<T> entries,
        Func<T, IEnumerable<string>> extractor,
        ILocalizer localizer = null)
    {
        // Null entries throw. A null extractor is allowed and yields an empty tree.
        ArgumentNullException.ThrowIfNull(entries);

        // Insertion keyed by literal segment (ordinal): "Util"/"util" are two rows.
        var roots = new SortedDictionary<string, Item>(StringComparer.Ordinal);

        if (extractor is not null)
        {
            foreach (var entry in entries)
            {
                foreach (var tag in extractor(entry))
                {
                    AddTagPath(roots, tag);
                }
            }
        }

        // Display text is localised by rendering, never used as the key: the segment a
        // node filters on stays the raw one.
        _roots = ToNodes(roots, child: false, localizer);
    }

    /// <summary>
    /// Siblings sort by what the player reads (CurrentCulture) with the raw segment
    /// breaking ties (ordinal) so the order is total and stable across cultures.
    /// </summary>
    private static IReadOnlyList<CategoryNode> ToNodes(
        SortedDictionary<string, Item> level, bool child, ILocalizer localizer)
    {
        var nodes = new List<CategoryNode>(level.Count);
        foreach (var item in level.Values)
        {
            var name = Localized(item.Name, child, localizer);
            // Every level below the roots passes child: true, so grandchildren are also localised
            // with the child context.
            nodes.Add(new CategoryNode(name, item.Path, item.Count, ToNodes(item.Children, child: true, localizer)));
        }

        // CurrentCulture can rank two different names equal; the SubPath tie-break keeps the order
        // total.
        nodes.Sort(static (left, right) =>
        {
            var byCulture = StringComparer.CurrentCulture.Compare(left.Name, right.Name);
            return byCulture != 0 ? byCulture : StringComparer.Ordinal.Compare(left.SubPath, right.SubPath);
        });

        return nodes.AsReadOnly();
    }

    /// <summary>
    /// Roots use a plain lookup; all deeper nodes use the "buildable object" context.
    /// </summary>
    private static string Localized(string name, bool child, ILocalizer localizer) =>
        localizer is null
            ? name
            : child
                ? localizer.GetContext("buildable object", name)
                : localizer.Get(name);

    /// <summary>Mutable scaffolding behind an immutable node. Children sort ordinally as
    /// they are added (raw segments: there is no translation yet at this stage) and are
    /// re-sorted for display in <see cref="ToNodes"/>.</summary>
    private sealed class Item
    {
        public readonly string Name;
        public readonly string Path;
        public int Count;
        public readonly SortedDictionary<string, Item> Children;

        public Item(string name, string path)
        {
            Name = name;
            Path = path;
            Children = new SortedDictionary<string, Item>(StringComparer.Ordinal);
        }
    }
}
