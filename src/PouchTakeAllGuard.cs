/*
 * Rewrites Inventory.MoveAll so its positional AddItem call goes through Insert, which refuses a
 * pouch bound for the local player's inventory when Rules.CanReceive says no and otherwise
 * forwards to the real AddItem.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SmugglersPouch
{
    // We replace only the AddItem(item, amount, x, y, flag) call inside MoveAll and require
    // exactly one match, so a game update can never partially patch or be silently ignored.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    internal static class PouchTakeAllGuard
    {
        /// <summary>
        /// The five-parameter overload is found by its exact signature; Insert takes the same
        /// arguments with the inventory first, so the values already on the stack fit it unchanged.
        /// </summary>
        private static readonly MethodInfo Add = AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

        private static bool Insert(Inventory inventory, ItemDrop.ItemData item, int amount, int x, int y, bool flag)
        {
            if (Player.m_localPlayer && inventory == Player.m_localPlayer.GetInventory() && Storage.IsPouch(item) &&
                !Rules.CanReceive(Storage.Count(inventory), amount, inventory.ContainsItem(item)))
            {
                PouchLimitNotice.Show();
                // Returns false in place of AddItem's result, leaving the item where it was.
                return false;
            }
            return (bool)Add.Invoke(inventory, new object[] { item, amount, x, y, flag });
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replacements = 0;
            foreach (var instruction in instructions)
            {
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, Add))
                {
                    // Insert is static, so the opcode becomes call and the inventory already
                    // pushed as receiver becomes its first argument.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PouchTakeAllGuard), nameof(Insert));
                    replacements++;
                }
                yield return instruction;
            }
            // This check runs only after every instruction has been yielded, so it fires once
            // Harmony has read the whole rewritten body.
            if (replacements != 1)
                throw new System.InvalidOperationException($"Expected one positional Take All insertion; found {replacements}");
        }
    }
}
