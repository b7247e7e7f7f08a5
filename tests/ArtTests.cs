/*
 * Checks that the pouch's icon and 3D model follow whether it holds anything, and that a host with
 * no graphics device gets an attach point but no icons or model. Each test starts from
 * World.Reset(), packs copper ore with Storage.Pack to switch from the empty to the loaded look,
 * and reads the result from the item, a ground drop or an item stand.
 */
using System.Linq;
using System.Threading;
using SmugglersPouch;
using UnityEngine;
using Xunit;

public class ArtTests
{
    /// <summary>
    /// Find returns null for a missing child, so a wrong model name makes this throw instead of
    /// returning false.
    /// </summary>
    static bool Shows(Transform visual, string model) => visual.Find(model).gameObject.activeSelf;

    [Fact]
    public void IconFollowsContentsAndHeadlessHostsLoadNoArt()
    {
        World.Reset(); var pouch = World.Pouch();
        // Before anything is packed the icon is the EmptyIcon object itself, not a copy;
        // Assert.True on a Unity object also fails if it is null or destroyed.
        Assert.True(Artwork.EmptyIcon); Assert.Same(Artwork.EmptyIcon, pouch.GetIcon());
        Storage.Pack(World.Bag, pouch, World.Bag.AddItem("CopperOre", 2));
        Assert.True(Artwork.LoadedIcon); Assert.Same(Artwork.LoadedIcon, pouch.GetIcon());
        var headless = new GameObject("Headless"); var drop = headless.AddComponent<ItemDrop>();
        // The Null device type stands for a host with no graphics; the finally puts Vulkan back so
        // later tests run as a rendering host even if Apply throws.
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        try { Artwork.Apply(headless, drop); } finally { SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan; }
        // Even headless, Apply adds the attach child, but it adds no icons and no SatchelVisual,
        // inactive ones included because of the true argument.
        Assert.True(headless.transform.Find("attach")); Assert.Empty(drop.m_itemData.m_shared.m_icons);
        Assert.Empty(headless.GetComponentsInChildren<SatchelVisual>(true));
    }

    [Fact]
    public void ModelFollowsContentsOnTheGroundAndOnAStand()
    {
        World.Reset(); var pouch = World.Pouch(); Storage.Pack(World.Bag, pouch, World.Bag.AddItem("CopperOre", 2));
        var ground = ItemDrop.DropItem(pouch, 1, new Vector3(1, 0, 1)); Engine.RunFrame();
        var visual = ground.GetComponentsInChildren<SatchelVisual>().Single().transform;
        Assert.True(Shows(visual, "SatchelLoaded")); Assert.False(Shows(visual, "SatchelEmpty"));

        var standObject = new GameObject("itemstand"); standObject.AddComponent<ZNetView>(); var stand = standObject.AddComponent<ItemStand>();
        // A quaternion of (0, .7071, 0, .7071) is a 90° turn about the y axis, so a hung model
        // that kept the identity rotation would fail the check below.
        standObject.transform.rotation = new Quaternion(0, .7071f, 0, .7071f);
        stand.m_attachChild = new GameObject("attach").transform; stand.m_attachChild.SetParent(standObject.transform); stand.m_attachChild.position = new Vector3(0, 1.5f, 0);
        // Hanging the pouch on the stand takes it out of the backpack.
        Assert.True(stand.UseItem(Host.Player, pouch)); Assert.False(World.Bag.ContainsItem(pouch));
        var hung = stand.m_attachChild.GetComponentsInChildren<SatchelVisual>().Single().transform;
        // Position and rotation are compared as one tuple: the model sits at the attach point and
        // takes the stand's turn.
        Assert.Equal((stand.m_attachChild.position, standObject.transform.rotation), (hung.position, hung.rotation));
        Assert.True(Shows(hung, "SatchelLoaded"));
        // The item saved on the stand changes: the model follows at its next check.
        var emptied = pouch.Clone(); emptied.m_customData.Remove(Storage.Key); ItemDrop.SaveToZDO(emptied, standObject.GetComponent<ZNetView>().GetZDO());
        // The 300 ms wait comes before the frame so the stand's check is due when it runs; the
        // assertions expect the switch within that time.
        Thread.Sleep(300); Engine.RunFrame();
        Assert.True(Shows(hung, "SatchelEmpty")); Assert.False(Shows(hung, "SatchelLoaded"));
    }
}
