using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Calrivan.Client.UiShell.Items;

public sealed class ItemIconAtlas
{
    public const string Dir = "res://icons/";

    // The shipped atlas, loaded once and shared.
    static readonly Lazy<ItemIconAtlas> s_shipped = new(() => Load(Dir));

    public static ItemIconAtlas Shipped { get { return s_shipped.Value; } }

    readonly Dictionary<string, int> _icons = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _fallback = new(StringComparer.Ordinal);
    readonly Dictionary<int, Texture2D> _sheets = [];
    /// <summary>
    /// Each cell is cut once per sheet size and then reused.
    /// </summary>
    readonly Dictionary<(int Px, int Cell), AtlasTexture> _cells = [];
    int _columns = 1;

    public int Count { get { return _icons.Count; } }

    // One icon of `item` at roughly `px` pixels. An item the registry doesn't know falls back to the icon
    // of its kind or slot.
    public Texture2D For(ItemView item, int px, out bool fallback)
    {
        fallback = false;

        if (_icons.TryGetValue(item.IconKey, out int cell) == false)
        {
            // Materials share the "material" fallback. Every other item uses its equip slot.
            string slot = item.Kind == ItemKind.Material ? "material" : item.EquipSlot;

            if (_fallback.TryGetValue(slot, out cell) == false)
                return null;

            fallback = true;
        }

        return Cell(px, cell);
    }

    // The registry's cell of `iconKey`, or null when the registry has never heard of that key.
    public Texture2D ForKey(string iconKey, int px)
    {
        return _icons.TryGetValue(iconKey, out int cell) == false ? null : Cell(px, cell);
    }

    // A ready-sized TextureRect of `iconKey`, for headers that show an icon beside their title.
    public TextureRect RectFor(string iconKey, float size)
    {
        // The size is truncated, so 23.7 asks for 23 pixels.
        Texture2D texture = ForKey(iconKey, (int)size);

        if (texture == null)
            return null;

        TextureRect rect = new ()
        {
            Name = "Icon",
            Texture = texture,
            CustomMinimumSize = new Vector2(size, size),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };

        return rect;
    }

    // The fallback image of `slot` at roughly `px` pixels, or null when the registry has none.
    public Texture2D ForSlot(string slot, int px)
    {
        return _fallback.TryGetValue(slot, out int cell) == false ? null : Cell(px, cell);
    }

    Texture2D Cell(int px, int cell)
    {
        // With no sheets loaded, even a known key gets null.
        if (_sheets.Count == 0)
            return null;

        // The smallest sheet at least `px` wide, else the largest.
        int? chosen = null;
        int largest = 0;

        foreach (int resolution in _sheets.Keys)
        {
            largest = Math.Max(largest, resolution);

            // With sheets of 32, 64 and 128, px 48 picks 64 and px 200 picks 128.
            if (resolution >= px && (chosen == null || resolution < chosen))
                chosen = resolution;
        }

        int shown = chosen ?? largest;

        if (_cells.TryGetValue((shown, cell), out AtlasTexture hit))
            return hit;

        AtlasTexture atlas = new()
        {
            Atlas = _sheets[shown],
            Region = new Rect2((cell % _columns) * shown, (cell / _columns) * shown, shown, shown),
        };

        _cells[(shown, cell)] = atlas;

        return atlas;
    }

    // Reads the registry and whichever sheets it names; with no registry the atlas is empty, so the game still opens.
    public static ItemIconAtlas Load(string dir)
    {
        ItemIconAtlas atlas = new ();
        string registry = dir + "items.json";

        if (FileAccess.FileExists(registry) == false)
            return atlas;

        using JsonDocument document = JsonDocument.Parse(FileAccess.GetFileAsString(registry));
        JsonElement root = document.RootElement;
        // A missing registry key throws, unlike a missing registry file.
        atlas._columns = root.GetProperty("columns").GetInt32();
        int rows = root.GetProperty("rows").GetInt32();

        foreach (JsonElement size in root.GetProperty("sizes").EnumerateArray())
        {
            // Each sheet is expected to be columns × size by rows × size pixels.
            Texture2D sheet = Sheet($"{dir}items_{size.GetInt32()}.png", atlas._columns * size.GetInt32(), rows * size.GetInt32());

            // A sheet that fails to load is left out, so Cell picks among the remaining sizes.
            if (sheet != null)
                atlas._sheets[size.GetInt32()] = sheet;
        }

        foreach (JsonProperty icon in root.GetProperty("icons").EnumerateObject())
            atlas._icons[icon.Name] = icon.Value.GetInt32();

        foreach (JsonProperty icon in root.GetProperty("fallback").EnumerateObject())
            atlas._fallback[icon.Name] = icon.Value.GetInt32();

        return atlas;
    }

    // An imported texture whose size disagrees with the registry is stale, so the PNG is then loaded directly.
    static Texture2D Sheet(string path, int width, int height)
    {
        if (ResourceLoader.Exists(path))
        {
            Texture2D texture = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);

            // The imported texture is kept when its size matches, or when no PNG exists to reload
            // from.
            if (texture != null && (texture.GetWidth() == width && texture.GetHeight() == height || FileAccess.FileExists(path) == false))
                return texture;
        }

        // This reads the PNG itself and skips the imported copy.
        Image image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));

        // An unreadable or empty image gives null, and that size is left out.
        return image == null || image.IsEmpty() ? null : ImageTexture.CreateFromImage(image);
    }
}
