/*
 * Turns a Base64 string into a game item: reads a version and a marker, loads item data for that
 * version, then binds it to its prefab's shared data after checking the stack size.
 */
using System;
namespace SmugglersPouch
{
    internal static class StorageCodec
    {
        internal static ItemDrop.ItemData Decode(string raw)
        {
            var pkg = new ZPackage(Convert.FromBase64String(raw));
            int v = pkg.ReadInt();
            // Only versions 108 and 109, followed by a ushort of 1, are accepted; anything else
            // throws before item data is read.
            if (v < 108 || v > 109 || pkg.ReadUShort() != 1)
                throw new InvalidOperationException("Unsupported pouch contents format.");
            var item = new ItemDrop.ItemData();
            int id = ItemDrop.ItemData.Load(pkg, item, (Version.Item)v);
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // A stack of 0, or 51 against a maximum of 50, throws.
            if (!drop || drop.m_itemData.m_shared == null || item.m_stack < 1 ||
                item.m_stack > drop.m_itemData.m_shared.m_maxStackSize)
                throw new InvalidOperationException("Missing or invalid stored item.");
            item.m_dropPrefab = prefab; item.m_shared = drop.m_itemData.m_shared; item.m_equipped = false;
            return item;
        }
    }
}
