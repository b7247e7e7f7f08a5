/*
 * Keeps one stored stack as a Base64 string in the pouch's custom data under Key, encoded by
 * saving a one-cell inventory into a ZPackage. Read decodes and validates that string through
 * StorageCodec and caches parsed copies by payload. Pack and Unpack check ownership and
 * readability before moving items between the player inventory and that string, then Notify
 * reports the change. A missing key means the pouch is empty. A payload that fails to decode, or
 * that holds an item Allowed rejects, counts as unreadable and is left untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmugglersPouch;

// Only portal-restricted items, or a listed metal, qualify.
static class Storage
{
    internal const string Key = "au.quarazo.smugglerspouch.contents.v1";
    /// <summary>
    /// Parsed contents keyed by the exact payload string. Callers receive clones, never these
    /// entries.
    /// </summary>
    static readonly Dictionary<string, ItemDrop.ItemData> decoded = new();
    internal static void ClearCache() => decoded.Clear();
    /// <summary>
    /// Prefab names accepted even when the item is teleportable.
    /// </summary>
    internal static readonly HashSet<string> Metals = new()
    {
        "CopperOre", "Copper", "TinOre", "Tin", "Bronze", "IronScrap", "Iron", "SilverOre",
        "Silver", "BlackMetalScrap", "BlackMetal", "FlametalOre", "Flametal",
        "FlametalOreNew", "FlametalNew", "CopperScrap"
    };

    internal static bool IsPouch(ItemDrop.ItemData i) =>
        i != null && i.m_dropPrefab && i.m_dropPrefab.name == Plugin.PrefabName;
    internal static string Id(ItemDrop.ItemData i) => i != null && i.m_dropPrefab ? i.m_dropPrefab.name : "";
    /// <summary>
    /// Requires a prefab, shared data and a positive stack, and rejects pouches so they cannot be
    /// nested. Beyond that, the item must be a listed metal or non-teleportable.
    /// </summary>
    internal static bool Allowed(ItemDrop.ItemData i) =>
        i != null && i.m_dropPrefab && i.m_shared != null && !IsPouch(i) && i.m_stack > 0 &&
        (Metals.Contains(Id(i)) || !i.m_shared.m_teleportable);
    /// <summary>
    /// Counts stack sizes, so a stack of two pouches counts as two.
    /// </summary>
    internal static int Count(Inventory inv) => inv.GetAllItems().Where(IsPouch).Sum(i => i.m_stack);
    internal static bool Read(ItemDrop.ItemData pouch, out ItemDrop.ItemData content)
    {
        content = null;
        if (pouch == null || pouch.m_customData == null) return false;
        if (!pouch.m_customData.TryGetValue(Key, out string payload)) return true; // Nominal empty marker.
        // Payloads that are empty or longer than 131072 characters are rejected before decoding.
        if (string.IsNullOrEmpty(payload) || payload.Length > 131072) return false;
        if (decoded.TryGetValue(payload, out var cached))
        {
            content = cached.Clone();
            return true;
        }
        try
        {
            content = StorageCodec.Decode(payload);
            if (content == null || content.m_shared == null || !Allowed(content)) return false;
            if (decoded.Count >= 128) decoded.Clear(); // Keeps the cache bounded.
            // Keep an immutable parsed copy; every caller receives its own clone.
            decoded[payload] = content.Clone();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Places a clone at cell 0,0 of a 1×1 inventory and saves it, so the payload uses the
    /// inventory save format.
    /// </summary>
    static string Encode(ItemDrop.ItemData content)
    {
        var inv = new Inventory("Smuggler", null, 1, 1);
        var stored = content.Clone(); stored.m_gridPos = new Vector2i(0, 0);
        inv.GetAllItems().Add(stored);
        var package = new ZPackage(); inv.Save(package);
        return Convert.ToBase64String(package.GetArray());
    }
    internal static bool Owned(Inventory inv, ItemDrop.ItemData pouch) =>
        Player.m_localPlayer && inv == Player.m_localPlayer.GetInventory() && inv.ContainsItem(pouch) && IsPouch(pouch) && !Player.m_localPlayer.IsDead();

    internal static string Pack(Inventory inv, ItemDrop.ItemData pouch, ItemDrop.ItemData source,
        int requestedAmount = int.MaxValue)
    {
        // Each refusal returns a message and changes nothing. Packing needs exactly one pouch
        // carried, an allowed source from this inventory, and a readable, empty pouch.
        if (!Owned(inv, pouch) || Count(inv) != 1) return "Carry exactly one pouch to pack items.";
        if (!inv.ContainsItem(source) || !Allowed(source)) return "Only portal-restricted items and supported metals fit.";
        if (!Read(pouch, out var old)) return "Contents could not be read. Nothing changed.";
        if (old != null) return "Empty the pouch before loading another stack.";
        // Save at most a stack, capacity, or requested split amount.
        int n = Math.Min(Math.Min(Plugin.Instance.Capacity.Value, source.m_stack), requestedAmount);
        // For example, with capacity 50 and a stack of 30, no split gives 30, a split of 10 gives
        // 10, and a split of 0 gives this message.
        if (n <= 0) return "No items selected.";
        var copy = source.Clone(); copy.m_stack = n;
        var payload = Encode(copy);
        var stagedPouch = pouch.Clone(); stagedPouch.m_customData[Key] = payload;
        // Round-trips the payload through Read on a clone of the pouch. The source stack is
        // reduced only if the same count and prefab come back.
        if (!Read(stagedPouch, out var staged) || staged == null || staged.m_stack != n || Id(staged) != Id(source))
            return "This stack cannot be safely stored. Nothing changed.";
        source.m_stack -= n; if (source.m_stack == 0) inv.GetAllItems().Remove(source);
        // The pouch takes on the source's cheated flag.
        pouch.m_customData[Key] = payload; pouch.m_cheated |= source.m_cheated;
        Notify(inv); return $"Packed {n} × {Localization.instance.Localize(source.m_shared.m_name)}.";
    }
    internal static string Unpack(Inventory inv, ItemDrop.ItemData pouch, Vector2i? destination = null)
    {
        if (!Owned(inv, pouch)) return "Pouch is no longer in your inventory.";
        if (!Read(pouch, out var item)) return "Contents could not be read. Nothing changed.";
        if (item == null) return "The pouch is empty.";
        // With no destination, free stays at -1,-1 so the scan below runs. A given destination
        // must lie inside the grid and be unoccupied.
        Vector2i free = destination ?? new Vector2i(-1, -1);
        if (destination.HasValue)
        {
            bool occupied = inv.GetAllItems().Any(i => i.m_gridPos.x == free.x && i.m_gridPos.y == free.y);
            if (free.x < 0 || free.y < 0 || free.x >= inv.GetWidth() || free.y >= inv.GetHeight() || occupied)
                return "Drop onto an empty inventory slot.";
        }
        // Scans row by row for the first unoccupied cell. For example, with 0,0 and 1,0 taken, it
        // picks 2,0. The outer condition stops the scan once a cell is found.
        for (int y = 0; y < inv.GetHeight() && free.x < 0; y++)
            for (int x = 0; x < inv.GetWidth(); x++)
                if (!inv.GetAllItems().Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) { free = new Vector2i(x, y); break; }
        // With no free cell, the pouch keeps its contents. The item added afterwards is the copy
        // Read returned, not a cache entry.
        if (free.x < 0) return "Free one inventory slot before unpacking.";
        // Clear only after a safe destination is known.
        item.m_gridPos = free; inv.GetAllItems().Add(item); pouch.m_customData.Remove(Key);
        Notify(inv); return "Pouch emptied.";
    }
    internal static void Notify(Inventory inv)
    {
        // The transfer is already complete. A debug/notification failure must
        // not make the caller present a rollback for committed state.
        try { InventoryAccess.Changed(inv); }
        catch (Exception e) { Plugin.Report("Inventory change notification failed after a committed transfer: " + e); }
    }
}
