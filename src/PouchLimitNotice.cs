/*
 * Shows the pouch-limit message centred on the local player's screen, throttled by unscaled time.
 */
using UnityEngine;
namespace SmugglersPouch
{
    internal static class PouchLimitNotice
    {
        internal const string Text = "Only one Smuggler's Pouch allowed";
        private static float nextNotice;
        internal static void Show()
        {
            var player = Player.m_localPlayer;
            // Calls within two seconds of the last shown notice are dropped, not queued.
            if (!player || Time.unscaledTime < nextNotice) return;
            nextNotice = Time.unscaledTime + 2f;
            player.Message(MessageHud.MessageType.Center, Text, 0, null, false);
        }
    }
}
