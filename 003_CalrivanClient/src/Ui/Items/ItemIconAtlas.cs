using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Calrivan.Client.Ui.Items;

/// <summary>
/// Item icons cut from sprite sheets at several pixel sizes, described by a JSON manifest.
/// A request uses the smallest sheet at least as large as asked, else the largest one;
/// an item without its own icon falls back to its slot's.
/// </summary>
public sealed class ItemIconAtlas
{
    /// <summary>
    /// Loaded once, on first use.
    /// </summary>
    static readonly Lazy<ItemIconAtlas> s_shipped = new(() => Load(Dir));

    public const string Dir = "res://icons/";

    public static ItemIconAtlas Shipped => s_shipped.Value;

    readonly Dictionary<string, int> _icons = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _fallback = new(StringComparer.Ordinal);
    readonly Dictionary<int, Texture2D> _sheets = [];
    readonly Dictionary<(int Pixels, int Cell), AtlasTexture> _cells = [];
    int _columns = 1;

    public int Count => _icons.Count;

    /// <param name="fallback">True when the item's own icon is not in the atlas and we
    /// fell back to its equipment slot's.</param>
    public Texture2D For(ItemView item, int px, out bool fallback)
    {
        fallback = false;
        // The item's own icon comes first. Otherwise materials use the "material" entry and
        // everything else uses its equip slot's; -1 when neither exists.
        int cell = _icons.TryGetValue(item.IconKey, out cell)
            ? cell
            : _fallback.TryGetValue(item.Kind == ItemKind.Material ? "material" : item.EquipSlot, out cell)
                ? (fallback = true, cell).cell
                : -1;
        return cell < 0 ? null : Cell(px, cell);
    }

    /// <summary>The icon by catalog key alone, no slot fallback; null when the key has
    /// no icon.</summary>
    public Texture2D ForKey(string iconKey, int px) =>
        _icons.TryGetValue(iconKey, out int cell) ? Cell(px, cell) : null;

    /// <summary>A square icon rectangle ready to drop into a panel: the texture of that key,
    /// or null under one we have no icon for, so the caller blanks rather than guessing.</summary>
    public TextureRect RectFor(string iconKey, float size)
    {
        Texture2D t = ForKey(iconKey, (int)size);
        return t is null ? null : new TextureRect
        {
            Name = "Icon",
            Texture = t,
            CustomMinimumSize = new Vector2(size, size),
            // A label must neither eat the mouse the art sits under nor push its row taller.
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
    }

    /// <summary>
    /// The atlas cell of an equipment slot's icon.
    /// </summary>
    public Texture2D ForSlot(string slot, int px) =>
        _fallback.TryGetValue(slot, out int cell) ? Cell(px, cell) : null;

    Texture2D Cell(int px, int cell)
    {
        // With no sheet loaded (no manifest, or every sheet failed), every lookup returns null.
        if (_sheets.Count == 0) return null;
        // The smallest sheet that is not smaller than the request, or the largest we have.
        int? best = null; int largest = 0;
        foreach (int n in _sheets.Keys)
        {
            // With sheets 32, 64 and 128: a request for 48 gets 64, for 16 gets 32, for 200 gets
            // 128.
            largest = Math.Max(largest, n);
            if (n >= px && (best is null || n < best)) best = n;
        }
        int sheet = best ?? largest;

        // Cached per sheet and cell, so repeated requests share one AtlasTexture.
        if (_cells.TryGetValue((sheet, cell), out AtlasTexture hit)) return hit;
        var tex = new AtlasTexture
        {
            Atlas = _sheets[sheet],
            // Cells are laid out row-major, _columns square cells to a row.
            Region = new Rect2(cell % _columns * sheet, cell / _columns * sheet, sheet, sheet),
        };
        _cells[(sheet, cell)] = tex;
        return tex;
    }

    public static ItemIconAtlas Load(string dir)
    {
        var atlas = new ItemIconAtlas();
        string manifest = dir + "items.json";
        // A missing manifest leaves an empty atlas: Count is 0 and every lookup is null.
        if (!FileAccess.FileExists(manifest)) return atlas;

        using JsonDocument doc = JsonDocument.Parse(FileAccess.GetFileAsString(manifest));
        JsonElement root = doc.RootElement;
        atlas._columns = root.GetProperty("columns").GetInt32();
        int rows = root.GetProperty("rows").GetInt32();

        foreach (JsonElement sizeX in root.GetProperty("sizes").EnumerateArray())
        {
            int px = sizeX.GetInt32();
            Texture2D sheet = Sheet(
                $"{dir}items_{px}.png", atlas._columns * px, rows * px);
            // A size whose sheet cannot be loaded is skipped, and Cell picks among the rest.
            if (sheet is not null) atlas._sheets[px] = sheet;
        }
        foreach (JsonProperty icon in root.GetProperty("icons").EnumerateObject())
            atlas._icons[icon.Name] = icon.Value.GetInt32();
        foreach (JsonProperty slot in root.GetProperty("fallback").EnumerateObject())
            atlas._fallback[slot.Name] = slot.Value.GetInt32();
        return atlas;
    }

    /// <summary>
    /// The imported texture when its size matches the manifest or no source PNG is left
    /// beside it; otherwise the source PNG decoded directly.
    /// </summary>
    static Texture2D Sheet(string path, int width, int height)
    {
        if (ResourceLoader.Exists(path))
        {
            var imported = ResourceLoader.Load<Texture2D>(path);
            // An imported texture of the wrong size is still used when no source PNG exists to
            // decode instead.
            if (imported is not null
                && (imported.GetWidth() == width && imported.GetHeight() == height
                    || !FileAccess.FileExists(path)))
                return imported;
        }
        // Decodes the PNG itself, bypassing an import whose size disagrees with the manifest; null
        // when decoding fails.
        Image image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
        return image is not null && !image.IsEmpty()
            ? ImageTexture.CreateFromImage(image) : null;
    }
}
