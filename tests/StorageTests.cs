/*
 * Tests for how the pouch keeps its contents: one stack written with the game's own Inventory.Save
 * into a ZPackage and kept as Base64 text under Storage.Key in the item's custom data. They check
 * packing and reading back, refusal of broken payloads without changing them, the weight a pouch
 * reports, the portal rule and the messages for refused packing and unpacking.
 */
using System;
using System.Linq;
using SmugglersPouch;
using Xunit;

public class StorageTests
{
    /// <summary>
    /// Builds the bytes the game would save for a 1×1 inventory holding one item of the given
    /// prefab and stack; padding adds a custom data string of that many x characters to make the
    /// save larger.
    /// </summary>
    static byte[] Saved(string prefab, int stack, int padding = 0)
    {
        var slot = new Inventory("Smuggler", null, 1, 1); var item = new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = new UnityEngine.GameObject(prefab) };
        item.m_customData["padding"] = new string('x', padding);
        slot.GetAllItems().Add(item); var pkg = new ZPackage(); slot.Save(pkg); return pkg.GetArray();
    }
    /// <summary>
    /// Copies the save, overwrites one byte and encodes it as Base64, so a single field can be
    /// broken while the rest stays valid.
    /// </summary>
    static string With(byte[] data, int at, byte value) { var copy = (byte[])data.Clone(); copy[at] = value; return Convert.ToBase64String(copy); }

    [Fact]
    public void KeepsContentsAsTheGamesOwnSave()
    {
        World.Reset(); var pouch = World.Pouch(); var copper = World.Bag.AddItem("CopperOre", 7); copper.m_cheated = true;
        // With the default capacity of 5, packing takes 5 of the 7 ore and leaves 2; the cheated
        // flag passes to the pouch.
        Assert.Equal("Packed 5 × CopperOre.", Storage.Pack(World.Bag, pouch, copper));
        Assert.Equal(2, copper.m_stack); Assert.True(pouch.m_cheated);
        Assert.True(Storage.Read(pouch, out var content));
        // The read-back item is not equipped and shares the copper's shared data object rather
        // than a copy.
        Assert.Equal(("CopperOre", 5, false), (Storage.Id(content), content.m_stack, content.m_equipped));
        Assert.Same(copper.m_shared, content.m_shared);
        // The older item version 108 reads as well.
        Assert.Equal("CopperOre", Storage.Id(StorageCodec.Decode(With(Saved("CopperOre", 3), 0, 108))));
    }

    [Fact]
    public void UnreadableContentsStayUntouched()
    {
        World.Reset(); var pouch = World.Pouch(); World.Bag.AddItem("CopperOre", 4); var good = Saved("CopperOre", 3);
        // Each payload is wrong in one way: text that is not Base64, two other values in the first
        // byte, a changed byte at offset 4, an unknown prefab, a stack of 0 or of 31, Wood, a save
        // padded with 100000 characters, or an empty string.
        var payloads = new[]
        {
            "not base64!", With(good, 0, 110), With(good, 0, 107), With(good, 4, 2), Convert.ToBase64String(Saved("Unknown", 3)),
            Convert.ToBase64String(Saved("CopperOre", 0)), Convert.ToBase64String(Saved("CopperOre", 31)), Convert.ToBase64String(Saved("Wood", 3)),
            Convert.ToBase64String(Saved("CopperOre", 3, 100000)), "",
        };
        foreach (var payload in payloads)
        {
            pouch.m_customData[Storage.Key] = payload;
            Assert.False(Storage.Read(pouch, out _));
            Assert.Equal("Contents could not be read. Nothing changed.", Storage.Unpack(World.Bag, pouch));
            // The payload text is left exactly as it was, and the backpack still holds its two
            // items, the pouch and the ore.
            Assert.Equal(payload, pouch.m_customData[Storage.Key]); Assert.Equal(2, World.Bag.GetAllItems().Count);
        }
        Host.Player.UseItem(World.Bag, pouch, true);
        // Opening the pouch shows the unreadable state in the window's details line instead of
        // failing.
        Assert.Equal("Unreadable contents — preserved", Host.WindowText("details"));
    }

    [Fact]
    public void WeighsWhatItHolds()
    {
        World.Reset(); var pouch = World.Pouch(); var copper = World.Bag.AddItem("CopperOre", 5);
        Assert.Equal(0, pouch.GetWeight());
        Storage.Pack(World.Bag, pouch, copper);
        // 5 ore weigh 50, so 10 each, and the backpack's total weight counts the pouch's load.
        Assert.Equal(50, pouch.GetWeight()); Assert.Equal(50, World.Bag.m_totalWeight);
        pouch.m_customData[Storage.Key] = "broken";
        // Contents that cannot be read give a weight of 1000.
        Assert.Equal(1000, pouch.GetWeight());
    }

    [Fact]
    public void PassesThePortalOnlyWithinItsRules()
    {
        World.Reset(); var bag = World.Bag; var pouch = World.Pouch(); var copper = bag.AddItem("CopperOre", 5);
        // Before packing, the loose copper keeps the backpack from the portal.
        Assert.False(bag.IsTeleportable());
        Storage.Pack(bag, pouch, copper); Assert.True(bag.IsTeleportable());
        // Lowering capacity to 4 makes the packed 5 too many; the value is then set back.
        Plugin.Instance.Capacity.Value = 4; Assert.False(bag.IsTeleportable()); Plugin.Instance.Capacity.Value = 5;
        // A second pouch, even an empty one, fails the portal check.
        var second = pouch.Clone(); second.m_customData.Clear(); bag.GetAllItems().Add(second); Assert.False(bag.IsTeleportable()); bag.GetAllItems().Remove(second);
        var payload = pouch.m_customData[Storage.Key]; pouch.m_customData[Storage.Key] = "broken"; Assert.False(bag.IsTeleportable()); pouch.m_customData[Storage.Key] = payload;
        Assert.True(bag.IsTeleportable());
        // One loose ore added afterwards fails the check again.
        bag.AddItem("CopperOre", 1); Assert.False(bag.IsTeleportable());
    }

    [Fact]
    public void PackAndUnpackRefuseWhatTheyCannotDo()
    {
        World.Reset(); var bag = World.Bag; var pouch = World.Pouch(); var copper = bag.AddItem("CopperOre", 5); var wood = bag.AddItem("Wood", 5);
        Assert.Equal("Only portal-restricted items and supported metals fit.", Storage.Pack(bag, pouch, wood));
        // An amount of 0 is refused with its own message.
        Assert.Equal("No items selected.", Storage.Pack(bag, pouch, copper, 0));
        var second = pouch.Clone(); bag.GetAllItems().Add(second);
        Assert.Equal("Carry exactly one pouch to pack items.", Storage.Pack(bag, pouch, copper)); bag.GetAllItems().Remove(second);
        // Packing 2 of the 5 ore leaves 3 loose, so the next Pack finds the pouch already loaded.
        Storage.Pack(bag, pouch, copper, 2);
        Assert.Equal("Empty the pouch before loading another stack.", Storage.Pack(bag, pouch, copper));
        // With the player's health at 0, Unpack is expected to report the pouch as gone.
        Host.Player.m_health = 0;
        Assert.Equal("Pouch is no longer in your inventory.", Storage.Unpack(bag, pouch));
        // The refused calls changed nothing: the loose copper is 3 after packing 2 and the wood is
        // still 5.
        Assert.Equal(new[] { 3, 5 }, bag.GetAllItems().Where(i => !Storage.IsPouch(i)).Select(i => i.m_stack));
    }
}
