/*
 * Boot and registration tests for the plug-in: its config value, its Harmony patches, the item and
 * recipe it adds, and the rule that a backpack holds at most one pouch through crafting, pickup,
 * grid drops, swaps and Take all. Each test calls World.Reset() first, then drives the game
 * through Host (player, chest, GUI) and reads results through World (backpack, messages, notices).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SmugglersPouch;
using UnityEngine;
using Xunit;

public class PluginTests
{
    [Fact]
    public void LoadsWithConfigPatchesAndWindow()
    {
        World.Reset();
        // The boot log must name the plug-in with its version and must not contain Error anywhere.
        Assert.Contains("Smuggler's Pouch 0.2.4", World.BootLog); Assert.DoesNotContain("Error", World.BootLog);
        // Capacity defaults to 5 within 1 to 30; setting 99 reads back 30 because the acceptable
        // range clamps it, and the clamped value is what lands in the .cfg file.
        var capacity = Plugin.Instance.Capacity; var range = (AcceptableValueRange<int>)capacity.Description.AcceptableValues;
        Assert.Equal((5, 1, 30), (capacity.Value, range.MinValue, range.MaxValue));
        capacity.Value = 99; Assert.Equal(30, capacity.Value);
        Assert.Contains("Capacity = 30", File.ReadAllText(Path.Combine(World.ConfigDir, Plugin.Id + ".cfg")));
        // Each (type, name) pair expands to every declared overload with that name, so one pair
        // can yield several methods; only the five-parameter AddItem is left out.
        var patched = new (Type, string)[]
        {
            (typeof(Humanoid), "Pickup"), (typeof(Humanoid), "UseItem"), (typeof(Inventory), "MoveItemToThis"), (typeof(Inventory), "MoveAll"),
            (typeof(Inventory), "IsTeleportable"), (typeof(Inventory), "CanAddItem"), (typeof(Inventory), "AddItem"), (typeof(InventoryGrid), "DropItem"),
            (typeof(ItemDrop.ItemData), "GetIcon"), (typeof(ItemDrop.ItemData), "GetWeight"), (typeof(ItemStand), "CanAttach"), (typeof(ItemStand), "SetVisualItem"),
            (typeof(InventoryGui), "OnCraftPressed"), (typeof(InventoryGui), "OnSelectedItem"), (typeof(ObjectDB), "Awake"), (typeof(ObjectDB), "CopyOtherDB"), (typeof(ZNetScene), "Awake"),
        }.SelectMany(p => p.Item1.GetMethods(AccessTools.allDeclared).Where(m => m.Name == p.Item2 && !(m.Name == "AddItem" && m.GetParameters().Length == 5))).ToList();
        // Seventeen pairs give 20 methods, so some names match more than one overload; a new
        // overload or a dropped patch target changes this count.
        Assert.Equal(20, patched.Count);
        // GetPatchInfo gives null for an unpatched method; the ?? turns that into an empty list so
        // the check fails on Contains instead of throwing.
        Assert.All(patched, m => Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(m)?.Owners ?? (IEnumerable<string>)new string[0]));
        Assert.True(PouchWindow.Instance);
    }

    [Fact]
    public void RegistersItemAndRecipeOnce()
    {
        // The pouch is found by the stable hash of its prefab name, the same key used by the
        // object database and the scene's named-prefab map.
        World.Reset(); var db = ObjectDB.instance; int hash = Plugin.PrefabName.GetStableHashCode();
        // Registering again and then copying from the start database must still leave one prefab
        // and one recipe, which the Single checks below assert.
        Plugin.Instance.Register(db); db.CopyOtherDB(Host.StartDb);
        var prefab = Assert.Single(db.m_items, i => i.name == Plugin.PrefabName);
        Assert.Same(prefab, db.GetItemPrefab(hash));
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared; var resin = db.m_items.First(i => i.name == "Resin").GetComponent<ItemDrop>().m_itemData.m_shared;
        // The pouch never stacks, weighs nothing itself and may be teleported; its load's weight
        // comes through GetWeight, covered in StorageTests.
        Assert.Equal(("Smuggler's Pouch", 1, 0f, true), (shared.m_name, shared.m_maxStackSize, shared.m_weight, shared.m_teleportable));
        Assert.StartsWith("A resin-sealed hide pouch", shared.m_description);
        Assert.Equal(("Resin", 50, .3f), (resin.m_name, resin.m_maxStackSize, resin.m_weight));
        var recipe = Assert.Single(db.m_recipes, r => r.m_item.gameObject == prefab);
        Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
        // Resources are compared in order, as name and amount strings.
        Assert.Equal(new[] { "Resin 10", "DeerHide 6", "Chain 2" }, recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
        Assert.Single(Host.Scene.m_prefabs, p => p == prefab);
        // The named-prefab map is private, so it is read through reflection.
        var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(Host.Scene);
        Assert.Same(prefab, named[hash]);
        // Another prefab under the pouch's name hash is a collision, not a replacement.
        named[hash] = new GameObject(Plugin.PrefabName);
        // The finally puts the real prefab back so the scene is left whole even when the assertion
        // fails.
        try { Assert.Throws<InvalidOperationException>(() => Plugin.Instance.Network(Host.Scene)); } finally { named[hash] = prefab; }
    }

    [Fact]
    public void CraftsOnlyOnePouch()
    {
        World.Reset(); var bag = World.Bag; var resin = ObjectDB.instance.GetItemPrefab("Resin".GetStableHashCode());
        // These are twice the recipe's resources (10 resin, 6 hide, 2 chain), so only the
        // one-pouch rule can stop a second craft.
        bag.AddItem("Resin", 20); bag.AddItem("DeerHide", 12); bag.AddItem("Chain", 4);
        Host.Select(ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_SmugglersPouch")); Host.Gui.OnCraftPressed();
        // One craft leaves one pouch and 10 resin; the refused second craft must leave both
        // numbers the same.
        Assert.Equal((1, 10), (Storage.Count(bag), bag.CountItems(resin)));
        Assert.Contains("[Center] Only one Smuggler's Pouch allowed", World.Said(Host.Gui.OnCraftPressed));
        Assert.Equal((1, 10), (Storage.Count(bag), bag.CountItems(resin)));
        // Adding a pouch straight to the backpack is refused as well, returning null.
        Assert.Null(bag.AddItem(Plugin.PrefabName, 1));
        // A full inventory crafting anything else keeps the game's own message.
        bag.AddItem("Wood", 5); while (bag.AddItem("Chain", 1) != null) { }
        Host.Select(Host.ClubRecipe);
        Assert.Contains("[Center] $inventory_full", World.Said(Host.Gui.OnCraftPressed));
    }

    [Fact]
    public void PicksUpOnlyOnePouch()
    {
        World.Reset(); var item = ObjectDB.instance.GetItemPrefab(Plugin.PrefabName.GetStableHashCode()).GetComponent<ItemDrop>().m_itemData;
        var first = ItemDrop.DropItem(item, 1, default);
        // A taken drop is destroyed, so Assert.False on it checks the ground object is gone.
        Assert.True(Host.Player.Pickup(first.gameObject)); Assert.False(first); Assert.Equal(1, Storage.Count(World.Bag));
        var second = ItemDrop.DropItem(item, 1, default);
        // The refused second pickup gives exactly one notice and leaves the drop on the ground.
        Assert.Equal(1, World.Notices(World.Said(() => Assert.False(Host.Player.Pickup(second.gameObject)))));
        Assert.True(second); Assert.Equal(1, Storage.Count(World.Bag));
        // Even with an empty backpack a stack of two pouches is refused whole, since taking it
        // would make two.
        World.Bag.GetAllItems().Clear(); var pair = ItemDrop.DropItem(item, 2, default);
        Assert.False(Host.Player.Pickup(pair.gameObject)); Assert.True(pair); Assert.Equal(0, Storage.Count(World.Bag));
    }

    [Fact]
    public void NeverLeavesTwoPouchesInTheBackpack()
    {
        World.Reset(); var bag = World.Bag; var chest = Host.Chest; var grid = Host.Gui.m_playerGrid;
        var mine = World.Pouch(); var copper = bag.AddItem("CopperOre", 3); var other = World.Pouch(chest); var wood = chest.AddItem("Wood", 4);
        // Moving the chest's pouch into a backpack that already carries one is refused, and it
        // stays in the chest.
        bag.MoveItemToThis(chest, other); Assert.True(chest.ContainsItem(other));
        // A grid drop onto slot (5, 3) is refused the same way and returns false.
        Assert.False(grid.DropItem(chest, other, 1, new Vector2i(5, 3))); Assert.True(chest.ContainsItem(other));
        // A pouch-for-pouch swap keeps the count at one; ordinary items swap freely.
        Assert.True(grid.DropItem(chest, other, 1, mine.m_gridPos)); Assert.True(bag.ContainsItem(other) && chest.ContainsItem(mine));
        Assert.True(grid.DropItem(chest, wood, 4, copper.m_gridPos)); Assert.True(bag.ContainsItem(wood) && chest.ContainsItem(copper));
        // Take all moves everything but the extra pouch.
        bag.MoveAll(chest);
        // After the swaps the chest held mine and the copper; the copper comes over with its 3 ore
        // at (2, 0), and mine, the extra pouch, stays behind.
        Assert.Same(mine, Assert.Single(chest.GetAllItems())); Assert.Equal(1, Storage.Count(bag)); Assert.Equal(3, bag.GetItemAt(2, 0).m_stack);
        // A partial move counts only what moves: one of a pair fits a backpack without a pouch.
        bag.GetAllItems().Clear(); var pair = World.Pouch(chest); pair.m_stack = 2;
        // Moving 1 of the pair into the empty backpack at (0, 0) leaves one pouch there and one in
        // the chest's stack.
        bag.MoveItemToThis(chest, pair, 1, 0, 0); Assert.Equal((1, 1), (Storage.Count(bag), pair.m_stack));
    }

    [Fact]
    public void SwapRulesCountWhatLeavesAndWhatComesBack()
    {
        World.Reset(); var bag = World.Bag; var chest = Host.Chest;
        var mine = World.Pouch(); var wood = bag.AddItem("Wood", 2); var other = World.Pouch(chest);
        // A split drop onto the carried pouch sends nothing back, so it would make two.
        other.m_stack = 2; Assert.False(PouchSwapGuard.CanSwap(chest, bag, other, 1, mine)); other.m_stack = 1;
        // Swapping onto the chest's pouch sends that pouch back to the backpack, unless the carried one leaves.
        Assert.False(PouchSwapGuard.CanSwap(bag, chest, wood, 2, other));
        // Here the carried pouch is the one that leaves, so the backpack still ends with one.
        Assert.True(PouchSwapGuard.CanSwap(bag, chest, mine, 1, other));
        // With the backpack on both sides nothing enters or leaves it, so the swap is allowed.
        Assert.True(PouchSwapGuard.CanSwap(bag, bag, other, 1, wood));
    }

    [Fact]
    public void ProbesStaySilentAndNoticesWaitTwoSeconds()
    {
        World.Reset(); World.Pouch(); var other = World.Pouch(Host.Chest);
        // CanAddItem is a probe: it refuses and says nothing, shown by an empty captured string.
        Assert.Equal("", World.Said(() => Assert.False(World.Bag.CanAddItem(other))));
        // The second refusal follows at once, inside the two-second wait, so only one notice is
        // counted.
        Assert.Equal(1, World.Notices(World.Said(() => { Assert.False(World.Bag.AddItem(other)); Assert.False(World.Bag.AddItem(other)); })));
    }
}
