// Plays the host's part: builds the small starting world, loads the plug-in as the loader does, wakes
// the game objects in the game's order, then plays one short pass as the player would.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SmugglersPouch;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public static class Host
{
    /// <summary>
    /// StartDb is the start-up database the plug-in is loaded alongside. Db is the world database
    /// copied from it after the plug-in has woken, and recipes are looked up in Db.
    /// </summary>
    public static ObjectDB StartDb, Db; public static ZNetScene Scene; public static Player Player; public static InventoryGui Gui;
    public static Inventory Chest = new("Chest", null, 4, 2); public static Recipe ClubRecipe; public static GameObject Loader;

    public static void Boot(string configPath)
    {
        BepInEx.Paths.ConfigPath = configPath;
        // Prefabs starts inactive, so every item template parented under it stays inactive in its
        // hierarchy and none of its behaviours wake.
        var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
        GameObject Item(string name, int maxStack, float weight, bool teleportable)
        {
            var go = new GameObject(name); go.transform.SetParent(prefabs.transform, false);
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(new Shader()) };
            // Each template is its own drop prefab, so item data cloned from it points back to
            // this object.
            var drop = go.AddComponent<ItemDrop>(); drop.m_itemData.m_dropPrefab = go;
            var shared = drop.m_itemData.m_shared; shared.m_name = name; shared.m_maxStackSize = maxStack; shared.m_weight = weight; shared.m_teleportable = teleportable;
            return go;
        }
        // Copper ore is the only item here that cannot pass a portal. Index 4 (Wood) and index 5
        // (Club) feed the club recipe below.
        var items = new[] { Item("Resin", 50, .3f, true), Item("DeerHide", 50, .5f, true), Item("Chain", 50, .5f, true), Item("CopperOre", 30, 10, false), Item("Wood", 50, 2, true), Item("Club", 1, 2, true) };
        ClubRecipe = ScriptableObject.CreateInstance<Recipe>(); ClubRecipe.name = "Recipe_Club"; ClubRecipe.m_item = items[5].GetComponent<ItemDrop>();
        ClubRecipe.m_craftingStation = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        ClubRecipe.m_resources = new[] { new Piece.Requirement { m_resItem = items[4].GetComponent<ItemDrop>(), m_amount = 5 } };
        // Both objects stay inactive until the plug-in's component exists, so the plug-in's Awake
        // runs before ZNetScene and ObjectDB build their name-hash lookups in their own Awake.
        var sceneObject = new GameObject("_NetScene"); sceneObject.SetActive(false); Scene = sceneObject.AddComponent<ZNetScene>(); Scene.m_prefabs.AddRange(items);
        var dbObject = new GameObject("_GameMain"); dbObject.SetActive(false); StartDb = dbObject.AddComponent<ObjectDB>(); StartDb.m_items.AddRange(items); StartDb.m_recipes.Add(ClubRecipe);
        Player = new GameObject("Player").AddComponent<Player>();
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Gui.m_playerGrid.UpdateInventory(Player.GetInventory()); Gui.m_containerGrid.UpdateInventory(Chest);
        // The loader: the plug-in's component on its own object, before the game objects wake.
        Loader = new GameObject("BepInEx_Manager"); Loader.AddComponent<Plugin>();
        sceneObject.SetActive(true); dbObject.SetActive(true);
        // Entering a world: a new ObjectDB copies the start-up one.
        Db = new GameObject("_World").AddComponent<ObjectDB>(); Db.CopyOtherDB(StartDb);
        // One frame sends Update to every awake, enabled behaviour on an active object.
        Engine.RunFrame();
    }

    public static void Select(Recipe recipe) => Traverse.Create(Gui).Field("m_craftRecipe").SetValue(recipe);
    public static string WindowText(string label) => Traverse.Create(Loader.GetComponent<PouchWindow>()).Field(label).GetValue<TMP_Text>()?.text;
    /// <summary>
    /// The first pouch slot found under the player grid's parent, or null when there is none.
    /// </summary>
    public static PouchSlotInput Slot => Gui.m_player.parent.GetComponentsInChildren<PouchSlotInput>().FirstOrDefault();

    static void Main()
    {
        Boot(Path.Combine("BepInEx", "config"));
        var pouchRecipe = Db.m_recipes.First(r => r.name == "Recipe_SmugglersPouch");
        Console.WriteLine($"Recipe: {pouchRecipe.m_item.name} at {pouchRecipe.m_craftingStation.name} from " + string.Join(", ", pouchRecipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}")));
        var inventory = Player.GetInventory();
        // On the empty grid, resin, deer hide and chain fill the first three slots and copper ore
        // the fourth. Copper is kept for packing later.
        inventory.AddItem("Resin", 10); inventory.AddItem("DeerHide", 6); inventory.AddItem("Chain", 2); var copper = inventory.AddItem("CopperOre", 5);
        Select(pouchRecipe); Gui.OnCraftPressed();
        // Matched by drop prefab name. The Unity bool test skips items whose prefab is missing or
        // destroyed.
        var pouch = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == Plugin.PrefabName);
        Console.WriteLine("Crafted: " + (pouch != null ? pouch.m_shared.m_name : "nothing"));
        if (pouch == null) return;
        Gui.Show(); Player.UseItem(inventory, pouch, true);
        Console.WriteLine("Window: " + WindowText("details"));
        // Selecting the copper stack, then dropping on the slot, acts as dragging it onto the
        // pouch.
        Gui.OnSelectedItem(Gui.m_playerGrid, copper, copper.m_gridPos, InventoryGrid.Modifier.Select); Slot.OnDrop(new PointerEventData());
        Console.WriteLine($"Pack: {WindowText("message")} ({WindowText("details").Replace('\n', ' ')}); copper left {copper.m_stack}");
        // False while any item in the inventory, such as the copper ore, cannot be teleported.
        Console.WriteLine("Portal allows: " + inventory.IsTeleportable());
        Slot.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
        Console.WriteLine($"Unpack: {WindowText("message")} ({WindowText("details")}); portal allows: {inventory.IsTeleportable()}");
    }
}
