/*
 * Calls the inventory's non-public Changed method through reflection, resolving it once and
 * passing two false arguments on every call.
 */
using System.Reflection;
using HarmonyLib;

namespace SmugglersPouch
{
    internal static class InventoryAccess
    {
        private static readonly MethodInfo ChangedMethod =
            AccessTools.Method(typeof(Inventory), "Changed");

        internal static void Changed(Inventory inv)
        {
            ChangedMethod.Invoke(inv, new object[] { false, false });
        }
    }
}
