/*
 * Stops the local player from picking up a pouch drop that Rules.CanReceive rejects, showing the
 * limit notice and reporting failure instead of running the original pickup.
 */
using HarmonyLib;
using UnityEngine;
namespace SmugglersPouch
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class PouchPickupNotice
    {
        private static bool Prefix(Humanoid __instance, GameObject __0, ref bool __result)
        {
            if (!Player.m_localPlayer || __instance != Player.m_localPlayer || !__0) return true;
            var drop = __0.GetComponent<ItemDrop>();
            if (!drop || !Storage.IsPouch(drop.m_itemData)) return true;
            var inventory = __instance.GetInventory();
            // The third argument tells Rules whether this exact item object already sits in the
            // inventory.
            if (Rules.CanReceive(Storage.Count(inventory), drop.m_itemData.m_stack, inventory.ContainsItem(drop.m_itemData))) return true;
            PouchLimitNotice.Show();
            __result = false;
            return false;
        }
    }
}
