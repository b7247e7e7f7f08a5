/*
 * Pouch checks: receiving is allowed while rearranging, or when one pouch arrives with none held.
 * Teleporting is allowed with no pouch, or with one readable pouch within capacity.
 */
namespace SmugglersPouch;

static class Rules
{
    internal static bool CanReceive(int carried, int incoming, bool rearranging) =>
        rearranging || (carried == 0 && incoming == 1);

    internal static bool CanTeleport(int carried, bool readable, int packed, int capacity) =>
        carried == 0 || (carried == 1 && readable && packed >= 0 && packed <= capacity);
}
