using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SmugglersPouch
{
    // Prevent extra pouches from arriving in the player's inventory through MoveItemToThis.
    [HarmonyPatch]
    internal static class PouchMoveGuard
    {
        /// <summary>
        /// Patches every MoveItemToThis overload; each must have the source inventory and item as
        /// its first two parameters.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return typeof(Inventory).GetMethods().Where(m => m.Name == nameof(Inventory.MoveItemToThis));
        }

        private static bool Prefix(Inventory __instance, Inventory __0, ItemDrop.ItemData __1, object[] __args)
        {
            // Allowed unless a pouch moves from another inventory into the local player's
            // inventory past the limit; the overload with an amount moves only that many.
            bool allowed = __instance == __0 || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory() ||
                !Storage.IsPouch(__1) || Rules.CanReceive(Storage.Count(__instance), __args.Length > 2 ? (int)__args[2] : __1.m_stack, false);
            if (!allowed) PouchLimitNotice.Show();
            return allowed;
        }
    }
}
