/*
 * Checks heart rules outside the panel: hover texts, link highlight rings, link reach and row
 * limits, how a client treats capacity answers, and name cleaning. NameKey is the key the panel
 * writes the heart's name under, and Rows reads a heart's capacity as its inventory height. Rings
 * collects the positions of highlight rings under the BepInEx manager object. Hover sets the
 * player's hover target and runs a frame before asking the Hoverable in the target's parents for
 * its text.
 */
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class RulesTests
{
    private static readonly int NameKey = "runevault.heartName.v1".GetStableHashCode();

    private static string Hover(Player player, GameObject target)
    {
        player.SetHover(target);
        Engine.Frame();
        return target.GetComponentInParent<Hoverable>().GetHoverText();
    }

    /// <summary>
    /// Inactive children are included in the search and then filtered by activeSelf, so rings that
    /// exist but are hidden are skipped.
    /// </summary>
    private static Vector3[] Rings() => Chainloader.ManagerObject.GetComponentsInChildren<LineRenderer>(true)
        .Where(r => r.name == "Runevault link highlight" && r.gameObject.activeSelf).Select(r => r.transform.position).ToArray();

    private static int Rows(GameObject heart) => heart.GetComponent<Container>().GetInventory().GetHeight();

    [Fact]
    public void HoverTextsNameTheHeartAndDescribeParts()
    {
        Player player = Game.Start();
        GameObject heart = Game.Spawn("piece_chest_runevault", 2);
        GameObject bronze = Game.Spawn("rv_module_bronze", 4);
        GameObject loose = Game.Spawn("rv_module_wood", 20);
        GameObject seal = Game.Spawn("rv_seal_bronze", 25);
        heart.GetComponent<Container>().GetInventory().AddItem(Game.Item("Wood", 10));
        heart.GetComponent<ZNetView>().GetZDO().Set(NameKey, "Mead hall");
        Game.Second();

        string text = Hover(player, heart);
        Assert.StartsWith("Mead hall\n", text);
        // The ten Wood occupy one slot, giving 1/32, and the summary counts only the bronze
        // module.
        Assert.EndsWith("\n1 linked module  ·  Capacity 32/512 slots\n1/32 slots used", text);
        Assert.Equal("Bronze Runevault module\nBronze  ·  +16 slots", Hover(player, bronze));
        // At 20 the wood module is out of reach, so its text says how to link it.
        Assert.Equal("Wood Runevault module\nDisconnected  ·  place within 3 m of a heart or linked module", Hover(player, loose));
        Assert.Equal("Retired Bronze seal\nRetired seal. Dismantle to recover its materials.", Hover(player, seal));

        // Another player's ward over the heart leaves the game's own text untouched.
        var ward = new GameObject("ward");
        ward.transform.position = heart.transform.position;
        ward.AddComponent<Piece>().SetCreator(4242);
        ward.AddComponent<PrivateArea>();
        Assert.Equal("Runevault heart\nYou have no access", Hover(player, heart));
    }

    [Fact]
    public void LinkRingsFollowTheGhostAndTheHoveredModule()
    {
        Player player = Game.Start();
        player.EquipItem(ObjectDB.instance.GetItemPrefab("RunevaultHammer").GetComponent<ItemDrop>().m_itemData.Clone());
        Piece module = ZNetScene.instance.GetPrefab("rv_module_wood").GetComponent<Piece>();
        GameObject heart = Game.Spawn("piece_chest_runevault", 10);
        GameObject linked = Game.Spawn("rv_module_wood", 12.5f);
        GameObject loose = Game.Spawn("rv_module_wood", 30);
        Game.Second();
        // Rings sit 0.48 above each lit piece's position.
        Vector3 heartRing = heart.transform.position + Vector3.up * .48f;

        player.SetupPlacementGhost(module, new Vector3(8, 0, 0));
        Engine.Frame();
        // A ghost at 8 is 2 m from the heart and lights only that heart.
        Assert.Equal(new[] { heartRing }, Rings());

        // Within 3 m of the linked module only, the ghost lights that module as well.
        player.SetupPlacementGhost(module, new Vector3(15, 0, 0));
        Engine.Frame();
        // At 15 the ghost is 2.5 m from the linked module and 5 m from the heart; both rings show,
        // sorted by x because their order is not fixed.
        Assert.Equal(new[] { heartRing, linked.transform.position + Vector3.up * .48f }, Rings().OrderBy(p => p.x));

        player.SetupPlacementGhost(null, default);
        Hover(player, loose);
        // With no ghost, hovering a disconnected module lights nothing.
        Assert.Empty(Rings());
    }

    [Fact]
    public void LinksReachThreeMetresPreferTheEarlierHeartAndCapAtSixtyFourRows()
    {
        Game.Start();
        GameObject first = Game.Spawn("piece_chest_runevault", 10);
        GameObject second = Game.Spawn("piece_chest_runevault", 16);
        // This module is exactly 3 m from both hearts, so reach is inclusive and the tie goes to
        // the first: 3 rows against the second's 2.
        Game.Spawn("rv_module_wood", 13);
        GameObject capped = Game.Spawn("piece_chest_runevault", 0, 30);
        // Eight gold modules on a 2 m circle all link, yet the height stops at 64.
        for (int i = 0; i < 8; i++)
            Game.Spawn("rv_module_gold", 2 * Mathf.Cos(i * Mathf.PI / 4), 30 + 2 * Mathf.Sin(i * Mathf.PI / 4));
        // The hearts are unloaded and loaded again, so the tie cannot rest on the order they loaded in.
        ZDO a = first.GetComponent<ZNetView>().GetZDO(), b = second.GetComponent<ZNetView>().GetZDO();
        Object.Destroy(first);
        Object.Destroy(second);
        Engine.Frame();
        first = ZNetScene.instance.CreateObject(a);
        second = ZNetScene.instance.CreateObject(b);
        Game.Second();

        Assert.Equal(3, Rows(first));
        Assert.Equal(2, Rows(second));
        Assert.Equal(64, Rows(capped));
    }

    [Fact]
    public void ClientUsesOnlyTheLatestTimelyCapacityAnswer()
    {
        Player player = Game.Start(server: false);
        // The test answers as the server: it records each ticket the client asks with.
        int ticket = 0;
        // The handler's third argument is the ticket; storing it lets the test answer whichever
        // request it chooses.
        ZRoutedRpc.instance.Register<ZDOID, int>("Runevault_CheckCapacity", (sender, id, t) => ticket = t);
        GameObject heart = Game.Spawn("piece_chest_runevault", 2);
        GameObject iron = Game.Spawn("rv_module_iron", 4);
        Game.Second();
        Inventory inventory = heart.GetComponent<Container>().GetInventory();
        // Forty stone stacks fill 40 slots before the iron module is removed, which makes the
        // client send a capacity request.
        for (int i = 0; i < 40; i++) inventory.AddItem(Game.Item("Stone", 50));
        player.SetHover(iron);
        Assert.True(player.RemovePiece());
        ZDOID id = heart.GetComponent<ZNetView>().GetZDO().m_uid;

        int Next(int old)
        {
            // Waits up to 300 frames for a new ticket and fails if none arrives.
            for (int i = 0; i < 300 && ticket == old; i++) Engine.Frame();
            Assert.NotEqual(old, ticket);
            return ticket;
        }
        void Answer(int t)
        {
            // Answers for the heart's ZDOID with the given ticket and 2 rows.
            ZRoutedRpc.instance.InvokeRoutedRPC("Runevault_CapacityRows", id, t, 2);
            Engine.Frame();
        }

        // An answer to a request that was asked again is ignored.
        int old = Next(0);
        // A second request supersedes the first, so answering the old ticket leaves the heart at 5
        // rows.
        Next(old);
        Answer(old);
        Game.Second();
        Assert.Equal(5, Rows(heart));

        // An answer accepted in time but first used more than 4 s after asking is not used.
        Answer(ticket);
        Engine.Frame(4f);
        Assert.Equal(5, Rows(heart));

        // Answering the newest ticket at once shrinks the heart to 2 rows.
        Answer(Next(ticket));
        Game.Second();
        Assert.Equal(2, Rows(heart));
    }

    [Fact]
    public void RenameFieldCleansTheName()
    {
        Player player = Game.Start();
        GameObject heart = Game.Spawn("piece_chest_runevault", 2);
        Game.Second();
        heart.GetComponent<Container>().Interact(player, false, false);
        Engine.Frame();

        string Rename(string text)
        {
            InventoryGui.instance.GetComponentsInChildren<Button>().First(b => b.name == "Rename heart").OnPointerClick(new PointerEventData());
            Engine.Frame();
            TMP_InputField field = InventoryGui.instance.GetComponentsInChildren<TMP_InputField>().First(f => f.name == "Heart name input");
            field.OnPointerClick(new PointerEventData());
            // Forty backspaces wipe the previous name before the new text is typed.
            Input.Type(new string('\b', 40) + text);
            Engine.Frame();
            Input.Press(KeyCode.Return);
            Engine.Frame();
            return heart.GetComponent<ZNetView>().GetZDO().GetString(NameKey);
        }

        Assert.Equal("Mead hall", Rename("<Mead>\t $hall\u200B"));
        // Names are cut to 32 characters, so 40 x keep 32.
        Assert.Equal(new string('x', 32), Rename(new string('x', 40)));
        // The emoji is two UTF-16 chars, so 31 + 2 would pass 32; the stored name keeps the 31
        // letters and no half of the pair.
        Assert.Equal(new string('y', 31), Rename(new string('y', 31) + "😀"));
    }
}
