/*
 * Adds a craftable pouch item to the game through Harmony patches. Plugin binds its config, then
 * on each ObjectDB and ZNetScene setup hook it clones the Resin item into one plugin-owned pouch
 * prefab with a workbench recipe, and registers that prefab in the item database and in the
 * network prefab tables. Artwork gives the pouch its icons and, from an optional asset bundle,
 * empty and loaded models that SatchelVisual switches between. The remaining patches open the
 * pouch window on use, derive its weight from its contents, gate portal travel, and refuse extra
 * pouches on pickup or crafting, with a pouch-specific crafting message.
 */
using System;
using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Reflection.Emit; using System.Text;
using System.Text.RegularExpressions; using BepInEx; using BepInEx.Configuration; using HarmonyLib; using UnityEngine; using UnityEngine.UI;
namespace SmugglersPouch {
internal static class Artwork { internal static Sprite EmptyIcon, LoadedIcon;
 /// <summary>
 /// A null item, or one with no custom data, counts as empty.
 /// </summary>
 internal static bool IsLoaded(ItemDrop.ItemData item) { return item != null && item.m_customData != null && item.m_customData.ContainsKey(Storage.Key); }
 /// <summary>
 /// Returns null when the file is absent or cannot be decoded, so callers keep the icon they
 /// already had. The 2x2 texture is only a placeholder that LoadImage resizes. On failure it is
 /// destroyed so it does not leak.
 /// </summary>
 static Sprite LoadIcon(string path) { if (!File.Exists(path)) return null; var t = new Texture2D(2, 2); var load = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }); if (!(bool)load.Invoke(null, new object[] { t, File.ReadAllBytes(path), false })) { UnityEngine.Object.Destroy(t); return null; } t.filterMode = FilterMode.Point; return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f)); }
 /// <summary>
 /// The "attach" child is created before the headless-device check, so a server without graphics
 /// still has it; SatchelStandAllowed tests for this child. Icons live in static fields and are
 /// loaded once, then reused when the database is rebuilt.
 /// </summary>
 internal static void Apply(GameObject prefab, ItemDrop drop) { var attach = new GameObject("attach"); attach.transform.SetParent(prefab.transform, false); if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return; var folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location); if (!EmptyIcon) EmptyIcon = LoadIcon(Path.Combine(folder, "SP_SatchelEmpty-128.png")); if (!LoadedIcon) LoadedIcon = LoadIcon(Path.Combine(folder, "SP_SatchelLoaded-128.png")); if (EmptyIcon) drop.m_itemData.m_shared.m_icons = new[] { EmptyIcon };
 // The bundle sits beside the plugin assembly. Without it, or if it fails to load, the cloned
 // Resin model stays visible.
 var path = Path.Combine(folder, "smugglerspouch-art"); if (!File.Exists(path)) return; var asset = AssetBundle.LoadFromFile(path); if (!asset) return;
 try {
  // Returning here still reaches the finally block. Unload(false) frees the bundle but leaves
  // objects already instantiated from it in place.
  var empty = asset.LoadAsset<GameObject>("assets/collection/sp_satchelempty/sp_satchelempty.prefab"); var loaded = asset.LoadAsset<GameObject>("assets/collection/sp_satchelloaded/sp_satchelloaded.prefab"); if (empty == null || loaded == null) return;
  // The last MeshRenderer material that has a shader becomes the template, so the bundle models
  // render with the game's own shader. The renderers are gathered before attaching, so only the
  // original Resin renderers are hidden below.
  var renderers = prefab.GetComponentsInChildren<Renderer>(true); Material native = null; foreach (var renderer in renderers) if (renderer is MeshRenderer) foreach (var material in renderer.sharedMaterials) if (material && material.shader) native = material;
  // The empty model starts active; SatchelVisual on the attach object switches the models from
  // then on.
  var emptyInstance = Attach(empty, attach, "SatchelEmpty", native); var loadedInstance = Attach(loaded, attach, "SatchelLoaded", native); emptyInstance.SetActive(true); loadedInstance.SetActive(false); foreach (var renderer in renderers) renderer.enabled = false; attach.AddComponent<SatchelVisual>();
 } finally { asset.Unload(false); }
 }
 /// <summary>
 /// When a template exists, each bundle material is replaced by a copy of it that keeps only the
 /// bundle's main texture. Colour is forced to white and emission to black so the template's tint
 /// and glow do not carry over. Without a template the bundle materials stay as they are.
 /// </summary>
 static GameObject Attach(GameObject asset, GameObject prefab, string name, Material native) { var instance = UnityEngine.Object.Instantiate(asset, prefab.transform, false); instance.name = name; if (native) foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true)) { var materials = renderer.sharedMaterials; for (var i = 0; i < materials.Length; i++) { var texture = materials[i].mainTexture; var material = new Material(native); material.mainTexture = texture; if (material.HasProperty("_Color")) material.color = Color.white; if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black); materials[i] = material; } renderer.sharedMaterials = materials; } return instance; }
}
/// <summary>
/// The original icon is kept when the matching sprite failed to load.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")] internal static class SatchelIcon { static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result) { if (!Storage.IsPouch(__instance)) return; var art = Artwork.IsLoaded(__instance) ? Artwork.LoadedIcon : Artwork.EmptyIcon; if (art) __result = art; } }
/// <summary>
/// revision starts at uint.MaxValue so the first stand refresh always decodes the ZDO.
/// </summary>
public sealed class SatchelVisual : MonoBehaviour { ItemDrop drop; ItemStand stand; ZNetView view; Transform empty; Transform loaded; float nextCheck; bool standFull; uint revision = uint.MaxValue;
 /// <summary>
 /// A dropped item is read directly; on an item stand the pouch is read from the stand's network
 /// view, preferring its override view.
 /// </summary>
 void OnEnable() { drop = GetComponentInParent<ItemDrop>(); stand = GetComponentInParent<ItemStand>(); if (stand) view = stand.m_netViewOverride ? stand.m_netViewOverride : stand.GetComponent<ZNetView>(); empty = transform.Find("SatchelEmpty"); loaded = transform.Find("SatchelLoaded"); Refresh(); }
 /// <summary>
 /// Polls four times a second on unscaled time, so it keeps updating while game time is slowed or
 /// stopped.
 /// </summary>
 void Update() { if (Time.unscaledTime < nextCheck) return; nextCheck = Time.unscaledTime + .25f; Refresh(); }
 /// <summary>
 /// On a stand, the item is decoded from the ZDO only when DataRevision changes, and the result is
 /// cached in standFull. Example: revision 7 decodes once; later polls that still see 7 reuse
 /// standFull. SetActive is called only when a model's state actually differs.
 /// </summary>
 void Refresh() { if (!empty || !loaded) return; bool full = false; if (drop) full = Artwork.IsLoaded(drop.m_itemData); else if (view && view.IsValid()) { var zdo = view.GetZDO(); if (revision != zdo.DataRevision) { revision = zdo.DataRevision; var item = new ItemDrop.ItemData(); ItemDrop.LoadFromZDO(item, zdo, -1); standFull = Artwork.IsLoaded(item); } full = standFull; } if (empty.gameObject.activeSelf == full) empty.gameObject.SetActive(!full); if (loaded.gameObject.activeSelf != full) loaded.gameObject.SetActive(full); }
}
/// <summary>
/// Only turns the result to true for pouches whose drop prefab has the attach child; it never
/// denies an item.
/// </summary>
[HarmonyPatch(typeof(ItemStand), "CanAttach")] internal static class SatchelStandAllowed { static void Postfix(ItemDrop.ItemData __0, ref bool __result) { if (Storage.IsPouch(__0) && __0.m_dropPrefab.transform.Find("attach")) __result = true; } }
[HarmonyPatch(typeof(ItemStand), "SetVisualItem")] internal static class SatchelStandOrientation { static void Postfix(ItemStand __instance, int __0, GameObject ___m_visualItem) {
  // The visual is matched by the stable hash of the pouch prefab name, so other items on stands
  // are untouched.
  if (__0 != Plugin.PrefabName.GetStableHashCode() || !___m_visualItem) return; var visual = ___m_visualItem.transform;
  // Snaps the model onto its parent's position and aligns it with the stand's rotation.
  visual.position = visual.parent.position;
  visual.rotation = __instance.transform.rotation;
} }
[HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
internal static class CraftLimitMessage { static readonly FieldInfo RecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
 /// <summary>
 /// Returns the pouch notice only when the selected recipe makes a pouch and the local player
 /// already holds at least one. Otherwise it returns the game's usual token.
 /// </summary>
 internal static string Message(InventoryGui gui) { var recipe = RecipeField.GetValue(gui) as Recipe; var player = Player.m_localPlayer; return recipe && recipe.m_item && Storage.IsPouch(recipe.m_item.m_itemData) && player && Storage.Count(player.GetInventory()) > 0 ? PouchLimitNotice.Text : "$inventory_full"; }
 /// <summary>
 /// Replaces the ldstr with ldarg_0 plus a call to Message, so the stack still holds one string.
 /// Reusing the same instruction object keeps any labels or blocks attached to it.
 /// </summary>
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { int replaced = 0; foreach (var instruction in instructions) {
   if (instruction.opcode == OpCodes.Ldstr && (string)instruction.operand == "$inventory_full") {
     instruction.opcode = OpCodes.Ldarg_0; instruction.operand = null; yield return instruction; yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CraftLimitMessage), "Message")); replaced++; continue; }
   yield return instruction; }
  // Any count other than exactly one throws, so the patch fails loudly instead of being silently
  // skipped.
  if (replaced != 1) throw new InvalidOperationException("Expected one native crafting inventory-full message; found " + replaced); }
}
/// <summary>
/// Only the local player's use of a pouch while the inventory is open is intercepted. Returning
/// false skips the game's own UseItem.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "UseItem")] internal static class OpenPouch { static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1) { if (__instance != Player.m_localPlayer || !Storage.IsPouch(__1) || !InventoryGui.IsVisible()) return true; PouchWindow.Open(__1); return false; } }
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")] internal static class Weight { static bool reported; static void Postfix(ItemDrop.ItemData __instance, ref float __result) {
        if (!Storage.IsPouch(__instance)) return;
        // Weight comes from the stored contents: an empty pouch weighs 0 and a readable one weighs
        // what its contents weigh. An unreadable pouch weighs 1000, so it is effectively too heavy
        // to carry and its data is kept rather than dropped.
        try { ItemDrop.ItemData contents; __result = Storage.Read(__instance, out contents) ? (contents == null ? 0 : contents.GetWeight(-1)) : 1000; }
        catch (Exception ex) { __result = 1000; if (!reported) { reported = true; Plugin.Report("Pouch weight could not be evaluated; contents retained: " + ex); } }
    }
}
[HarmonyPatch(typeof(Inventory), "IsTeleportable")] internal static class Portal { static void Postfix(Inventory __instance, ref bool __result) {
        // Only the first pouch's contents are read, while the stack count covers every pouch.
        var pouches = __instance.GetAllItems().Where(Storage.IsPouch).ToList();
        if (pouches.Count == 0) return;
        ItemDrop.ItemData contents; bool readable = Storage.Read(pouches[0], out contents);
        // Combined with AND, so this can only block a portal and never allows one the game
        // refused.
        __result = __result && Rules.CanTeleport(pouches.Sum(i => i.m_stack), readable, contents == null ? 0 : contents.m_stack, Plugin.Instance.Capacity.Value);
    } }
[HarmonyPatch] internal static class CarryLimit {
    /// <summary>
    /// Targets every bool-returning CanAddItem, plus single-argument AddItem, that takes an item or
    /// a GameObject as its first parameter.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() { return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => (m.Name == "CanAddItem" || m.Name == "AddItem" && m.GetParameters().Length == 1) && m.ReturnType == typeof(bool) && m.GetParameters().Length > 0 && (m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData) || m.GetParameters()[0].ParameterType == typeof(GameObject))); }
        static bool Prefix(Inventory __instance, object __0, object[] __args, MethodBase __originalMethod, ref bool __result) {
        if (!Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory()) return true;
        var item = __0 as ItemDrop.ItemData; var source = __0 as GameObject;
        if (item == null && source && source.GetComponent<ItemDrop>()) item = source.GetComponent<ItemDrop>().m_itemData;
        if (!Storage.IsPouch(item)) return true;
        // Uses a positive int second argument when present, otherwise the item's own stack.
        // Example: CanAddItem(item, 3) checks 3, while AddItem(item) checks item.m_stack.
        int additional = __args.Length > 1 && __args[1] is int n && n > 0 ? n : item.m_stack;
        // ContainsItem lets a pouch that is already held be moved within the inventory.
        if (Rules.CanReceive(Storage.Count(__instance), additional, __instance.ContainsItem(item))) return true;
        // Request toasts arrive through AddItem; inventory layout probes use CanAddItem and stay silent.
        if (__originalMethod.Name == "AddItem") PouchLimitNotice.Show();
        // Skipping the original with a false result rejects the add.
        __result = false; return false; } }
/// <summary>
/// Targets AddItem overloads that take a prefab name first and return the created item, the path
/// that crafting output uses.
/// </summary>
[HarmonyPatch] internal static class CraftLimit { static IEnumerable<MethodBase> TargetMethods() { return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == "AddItem" && m.ReturnType == typeof(ItemDrop.ItemData) && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(string)); }
    /// <summary>
    /// Returning null without running the original means no pouch is created when Rules refuses the
    /// amount.
    /// </summary>
    static bool Prefix(Inventory __instance, string __0, int __1, ref ItemDrop.ItemData __result) { if (__0 != Plugin.PrefabName || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory() || Rules.CanReceive(Storage.Count(__instance), __1, false)) return true; __result = null; return false; } }
[BepInPlugin(Plugin.Id, "Smuggler's Pouch", Plugin.Version)]
public sealed class Plugin : BaseUnityPlugin { public const string Id = "au.quarazo.smugglerspouch"; public const string Version = "0.2.4";
 internal static Plugin Instance; internal ConfigEntry<int> Capacity; internal ConfigEntry<float> PanelX, PanelY; public const string PrefabName = "SP_SmugglersPouch";
 internal static void Report(string message) { if (Instance) Instance.Logger.LogError(message); }
  GameObject root; GameObject prefab; Recipe recipe; bool failed;
  void Awake() {
        Instance = this;
        // Capacity is limited to 1 through 30.
        Capacity = Config.Bind("Balance", "Capacity", 5, new ConfigDescription("Item count, one type. Restart required; use the same value on all clients/server. Lowering this never deletes existing contents; over-capacity pouches must be emptied before portals.", new AcceptableValueRange<int>(1, 30)));
        PanelX = Config.Bind("Interface", "PanelX", 0f, "Pouch window horizontal position; drag the title to move it.");
        PanelY = Config.Bind("Interface", "PanelY", 0f, "Pouch window vertical position.");
        // The root is inactive, so the prefab parented under it stays inert. DontDestroyOnLoad
        // keeps it across scene loads.
        root = new GameObject("SmugglersPouch_Prefabs"); root.SetActive(false); DontDestroyOnLoad(root);
        // PatchAll applies every HarmonyPatch class in this assembly.
        new Harmony(Id).PatchAll(); gameObject.AddComponent<PouchWindow>(); Logger.LogInfo($"Smuggler's Pouch {Version} TEST: install on all clients and server. Back up saves before testing.");
    }
  internal void Register(ObjectDB db) {
        // failed latches after the first exception, so later hooks stop retrying.
        Storage.ClearCache(); if (failed) return;
        try {
            // Recreate if Valheim destroyed this plugin-owned prefab during cache replacement, but never duplicate data rows.
            if (!prefab) {
                var source = db.m_items.FirstOrDefault(x => x && x.name == "Resin"); var station = db.m_recipes.Where(x => x && x.m_craftingStation).Select(x => x.m_craftingStation).FirstOrDefault(x => x.name == "piece_workbench");
                // Returns without setting failed, so a later hook can retry once Resin and the
                // workbench are present.
                if (!source || !station) return;
                prefab = UnityEngine.Object.Instantiate(source, root.transform, false); prefab.name = PrefabName; prefab.SetActive(true);
                // Shallow-copying SharedData stops the edits below from changing Resin itself. Its
                // arrays stay shared with Resin until they are replaced, as Apply does for the
                // icons.
                var drop = prefab.GetComponent<ItemDrop>(); drop.m_itemData = source.GetComponent<ItemDrop>().m_itemData.Clone(); drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance|BindingFlags.NonPublic).Invoke(drop.m_itemData.m_shared, null);
                // teleportable is true so the game's own check passes and the Portal patch
                // decides. The base weight is overridden by the Weight patch.
                var shared = drop.m_itemData.m_shared; shared.m_name = "Smuggler's Pouch"; shared.m_description = "A resin-sealed hide pouch that conceals a few portal-restricted items from portals. Right-click in your inventory to open. One pouch per traveller. Empty before uninstalling this mod."; shared.m_maxStackSize = 1; shared.m_weight = 0; shared.m_teleportable = true; shared.m_maxQuality = 1; shared.m_value = 0;
                drop.m_itemData.m_stack = 1; drop.m_itemData.m_dropPrefab = prefab;
                // An artwork failure only logs a warning and does not mark registration as failed.
                try { Artwork.Apply(prefab, drop); } catch (Exception ex) { Logger.LogWarning("Pouch artwork could not load; keeping native fallback: " + ex.Message); }
                recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_SmugglersPouch"; recipe.m_item = drop; recipe.m_amount = 1; recipe.m_enabled = true; recipe.m_craftingStation = station; recipe.m_minStationLevel = 1;
                // Requirement uses First, so a missing ingredient throws, is caught below, and
                // sets failed.
                recipe.m_resources = new[] { Requirement(db, "Resin", 10), Requirement(db, "DeerHide", 6), Requirement(db, "Chain", 2) };
            }
            // The Contains checks keep repeated hooks from adding duplicate rows.
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        } catch (Exception ex) { failed = true; Logger.LogError("Pouch registration failed: " + ex); }
    }
    static Piece.Requirement Requirement(ObjectDB db, string name, int amount) { return new Piece.Requirement { m_resItem = db.m_items.First(x => x && x.name == name).GetComponent<ItemDrop>(), m_amount = amount, m_recover = true }; }
    internal void Network(ZNetScene scene) { if (!scene || !prefab || failed) return; var names = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene); int hash = PrefabName.GetStableHashCode();
        // Another object under the same name hash stops registration; otherwise the prefab is
        // written to both the list and the hash map.
        if (names.TryGetValue(hash, out var old) && old != prefab) throw new InvalidOperationException("Smuggler's Pouch prefab collision"); if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab); names[hash] = prefab; }
    /// <summary>
    /// Register runs before ObjectDB's own Awake body, and network registration after it.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")] static class DB { static void Prefix(ObjectDB __instance) { Instance.Register(__instance); } static void Postfix() { Instance.Network(ZNetScene.instance); } }
    /// <summary>
    /// After the copy the pouch is added and UpdateRegisters is invoked through reflection, so
    /// ObjectDB's lookups include it.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] static class Copy { static void Postfix(ObjectDB __instance) { Instance.Register(__instance); AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(__instance, null); Instance.Network(ZNetScene.instance); } }
    /// <summary>
    /// The prefix puts the prefab into m_prefabs before the scene's Awake reads the list; the
    /// postfix also sets the named hash entry.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")] static class NetworkInit { static void Prefix(ZNetScene __instance) { if (ObjectDB.instance) Instance.Register(ObjectDB.instance); if (Instance.prefab && !Instance.failed && !__instance.m_prefabs.Contains(Instance.prefab)) __instance.m_prefabs.Add(Instance.prefab); } static void Postfix(ZNetScene __instance) { Instance.Network(__instance); } }
}
}
