using HarmonyLib;
using UnityEngine;
namespace SmugglersPouch
{
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class PouchSwapGuard
    {
        // Same-grid moves remain legal. For cross-grid swaps, evaluate every slot's
        // departure as well as arrival so ordinary items can trade between backpack
        // and container without ever creating a second pouch in the backpack.
        internal static bool CanSwap(Inventory from, Inventory to, ItemDrop.ItemData item, int amount, ItemDrop.ItemData target)
        {
            if (from == to) return true;
            var player = Player.m_localPlayer; if (!player) return true;
            var backpack = player.GetInventory();
            if (to == backpack && Storage.IsPouch(item))
            {
                // A full-stack drop onto a pouch swaps it out, so its stack is subtracted before
                // counting; a split drop places nothing back.
                int targetRemoval = Storage.IsPouch(target) && amount == item.m_stack ? target.m_stack : 0;
                if (!Rules.CanReceive(Storage.Count(to) - targetRemoval, amount, false)) return false;
            }
            // A full-stack drop sends the target back to the source grid; here that is the
            // backpack, so the arriving pouch must fit.
            if (from == backpack && Storage.IsPouch(target) && amount == item.m_stack)
            {
                // The moving pouch leaves the backpack, so it is not counted against the one
                // coming back.
                int itemRemoval = Storage.IsPouch(item) ? item.m_stack : 0;
                if (!Rules.CanReceive(Storage.Count(from) - itemRemoval, target.m_stack, false)) return false;
            }
            return true;
        }

        private static bool Prefix(InventoryGrid __instance, Inventory __0, ItemDrop.ItemData __1, int __2, Vector2i __3, ref bool __result)
        {
            var to = __instance.GetInventory();
            // The target slot may be empty, giving a null target.
            if (CanSwap(__0, to, __1, __2, to.GetItemAt(__3.x, __3.y))) return true;
            PouchLimitNotice.Show();
            __result = false;
            return false;
        }
    }
}
