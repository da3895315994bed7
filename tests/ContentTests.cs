/*
 * Tests a storage plug-in whose Harmony id is com.runevault.storage. The plug-in adds a hammer, a
 * heart chest and eight tiered module pieces, plus seals for every tier but wood. Each test starts
 * a world through Game.Start, then checks the patches and log lines, that content is added once in
 * either waking order, where art goes, and a headless run in a separate process. The last two
 * tests check how linked modules raise the heart's rows, and which rows a client keeps when a
 * module's object or its ZDO goes away.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Runevault;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ContentTests
{
    /// <summary>
    /// Both arrays are in tier order, wood first, and index alike. Materials gives the prefab name
    /// suffixes and Art the names inside mesh names, so tier 6 is flametalnew in prefabs but
    /// flametal in art, and tier 7 is gold against bloodgold.
    /// </summary>
    private static readonly string[] Materials = { "wood", "bronze", "iron", "silver", "blackmetal", "eitr", "flametalnew", "gold" };
    private static readonly string[] Art = { "wood", "bronze", "iron", "silver", "blackmetal", "eitr", "flametal", "bloodgold" };

    // A Path of Valheiman without the PassiveTree types the plug-in binds to.
    [BepInPlugin("treextr.pathofvalheiman", "Fake", "1.0.0")]
    public class OldPathOfValheiman : BaseUnityPlugin
    {
    }

    [Fact]
    public void LoadingPatchesTheGameAddsHighlightsAndWarnsAboutAnOldCompanion()
    {
        // Loading this extra plug-in with the companion's GUID but none of its types must make the
        // plug-in log the warning checked below.
        Game.Start(true, true, typeof(OldPathOfValheiman));
        // Each of these three game methods must carry a patch owned by the plug-in's Harmony id.
        foreach (var (type, method) in new[] { (typeof(Container), "Awake"), (typeof(Container), "GetHoverText"), (typeof(Player), "TryPlacePiece") })
            Assert.Contains("com.runevault.storage", Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
        Assert.NotNull(Chainloader.ManagerObject.GetComponent<LinkHighlights>());
        Assert.Contains("does not expose its expected nearby-building methods", Game.Log.ToString());
        Assert.Contains("RunevaultStorage 0.6.0 loaded", Game.Log.ToString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ContentIsAddedOnceInEitherWakingOrderAndTheHammerIsCraftedAtTheWorkbench(bool objectDBFirst)
    {
        // Both waking orders must yield one hammer and one recipe, and the next two asserts check
        // that neither ObjectDB nor ZNetScene holds a duplicate name.
        Player player = Game.Start(true, objectDBFirst);
        ObjectDB db = ObjectDB.instance;
        Assert.Single(db.m_items, p => p.name == "RunevaultHammer");
        Recipe recipe = Assert.Single(db.m_recipes, r => r.name == "Recipe_RunevaultHammer");
        Assert.Same(StandIn.Prefab("piece_workbench").GetComponent<CraftingStation>(), recipe.m_craftingStation);
        Assert.Equal(db.m_items.Count, db.m_items.Select(p => p.name).Distinct().Count());
        Assert.Equal(ZNetScene.instance.m_prefabs.Count, ZNetScene.instance.m_prefabs.Select(p => p.name).Distinct().Count());
        // Skip(1) drops wood, since only the seven higher tiers get a seal prefab.
        Assert.All(Materials.Skip(1), m => Assert.NotNull(ZNetScene.instance.GetPrefab("rv_seal_" + m)));
        Assert.Null(ZNetScene.instance.GetPrefab("rv_seal_wood"));
        // The build table holds the heart and the modules in tier order, and no seal.
        PieceTable table = db.GetItemPrefab("RunevaultHammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // The heart comes first, then the modules from wood to gold, and the order of the list is
        // compared as well as its names.
        Assert.Equal(Materials.Select(m => "rv_module_" + m).Prepend("piece_chest_runevault"), table.m_pieces.Select(p => p.name));
        Assert.All(table.m_pieces, p => Assert.Same(p, ZNetScene.instance.GetPrefab(p.name)));
        // The vanilla hammer still lists its own four pieces, so the plug-in's table is a separate
        // one.
        Assert.Equal(4, StandIn.Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Count);

        Inventory inventory = player.GetInventory();
        // Five wood, two stone and two resin are given. After crafting only the hammer may remain,
        // so the recipe must consume exactly these amounts.
        foreach (var (item, amount) in new[] { ("Wood", 5), ("Stone", 2), ("Resin", 2) })
            inventory.AddItem(Game.Item(item, amount));
        Assert.Null(db.Craft(player, recipe));
        Assert.Equal("Runevault hammer", Assert.Single(inventory.GetAllItems()).m_shared.m_name);
    }

    [Fact]
    public void ArtIsAppliedToHeartHammerAndModulesWithGraphics()
    {
        Game.Start();
        GameObject heart = ZNetScene.instance.GetPrefab("piece_chest_runevault");
        Container box = heart.GetComponent<Container>();
        Assert.Equal("Runevault strongbox", Mesh(heart.transform.Find("New/ironchest").gameObject));
        Assert.Equal("Runevault barrel lid", Mesh(box.m_closed));
        Assert.Equal("Runevault barrel lid", Mesh(box.m_open));
        Assert.Equal("Runevault heart icon", heart.GetComponent<Piece>().m_icon.name);
        GameObject hammer = ZNetScene.instance.GetPrefab("RunevaultHammer");
        Assert.Equal("Runevault forgehammer", Mesh(hammer.transform.Find("attach/hammer").gameObject));
        Assert.Equal("Runevault hammer icon", hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].name);
        for (int tier = 0; tier < 8; tier++)
        {
            GameObject module = ZNetScene.instance.GetPrefab("rv_module_" + Materials[tier]);
            MeshCollider collider = module.GetComponentInChildren<MeshCollider>(true);
            Assert.Equal("Runevault " + Art[tier] + " collision", collider.sharedMesh.name);
            Assert.Equal("Runevault " + Art[tier] + " modules", Mesh(collider.gameObject));
            // Icons are 128-pixel cells of a four-by-two sheet, with tiers 0 to 3 on the upper
            // row. For example, tier 5 (eitr) gives x = 5 % 4 * 128 = 128 and y = (1 - 5 / 4) *
            // 128 = 0.
            Assert.Equal(new Rect(tier % 4 * 128, (1 - tier / 4) * 128, 128, 128), module.GetComponent<Piece>().m_icon.rect);
        }
        // The vanilla prefabs keep their own models.
        Assert.Equal("ironchest", Mesh(StandIn.Prefab("piece_chest").transform.Find("New/ironchest").gameObject));
        Assert.Equal("hammer", Mesh(StandIn.Prefab("Hammer").transform.Find("attach/hammer").gameObject));
    }

    private static string Mesh(GameObject go) => go.GetComponent<MeshFilter>().sharedMesh.name;

    [Fact]
    public void HeadlessStartKeepsOnlyModuleCollisionAndCraftsTheHammer()
    {
        // Art is applied once a process, so the headless start runs as a process of its own.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll") + " --nographics")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using Process process = Process.Start(start);
        // One models command per module plus the heart and the hammer makes the example program
        // print their mesh, collision and icon names.
        foreach (string prefab in Materials.Select(m => "rv_module_" + m).Append("piece_chest_runevault").Append("RunevaultHammer"))
            process.StandardInput.WriteLine("models " + prefab);
        process.StandardInput.WriteLine("give Wood 5\ngive Stone 2\ngive Resin 2\ncraft RunevaultHammer");
        // Closing input ends the command stream so the process can exit. Reading all output before
        // WaitForExit keeps a full output pipe from blocking the child.
        process.StandardInput.Close();
        string[] output = process.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).ToArray();
        process.WaitForExit();
        // Without graphics only collision meshes take the art: eight lines in Art order, while
        // render meshes keep their vanilla names and no mesh or icon line mentions Runevault.
        Assert.Equal(Art.Select(a => "collision woodchest: Runevault " + a + " collision"), output.Where(l => l.StartsWith("collision")));
        Assert.Equal(8, output.Count(l => l == "mesh woodchest: woodchest"));
        Assert.Contains("mesh ironchest: ironchest", output);
        Assert.Contains("mesh Closed: Closed", output);
        Assert.Contains("mesh hammer: hammer", output);
        Assert.DoesNotContain(output, l => (l.StartsWith("mesh") || l.StartsWith("icon")) && l.Contains("Runevault"));
        Assert.Contains("crafted Runevault hammer", output);
    }

    [Fact]
    public void LinkedModulesRaiseTheRowsWhichTheHeartsZdoRestores()
    {
        Game.Start();
        GameObject heart = Game.Spawn("piece_chest_runevault", 0, 5);
        Game.Spawn("rv_module_iron", 3, 5);
        // Bloodgold links through the Iron module at exactly 3 m; Wood is 3.1 m from everything.
        Game.Spawn("rv_module_gold", 6, 5);
        Game.Spawn("rv_module_wood", 9.1f, 5);
        Game.Second();
        Container box = heart.GetComponent<Container>();
        // The wood module at 3.1 m from everything adds no rows. The width stays 8.
        Assert.Equal(13, box.m_height);
        Assert.Equal((8, 13), (box.GetInventory().GetWidth(), box.GetInventory().GetHeight()));
        ZDO zdo = heart.GetComponent<ZNetView>().GetZDO();
        // Row count is stored in the heart's ZDO under a versioned key.
        Assert.Equal(13, zdo.GetInt("runevault.rows.v1"));

        Object.Destroy(heart);
        // Unity's Object.Destroy takes effect only at the end of the frame, so a frame must pass
        // before recreating.
        Engine.Frame();
        // The new object is made from the same ZDO with no time passed for a recount, so its 13
        // rows must come from the stored value.
        Container again = ZNetScene.instance.CreateObject(zdo).GetComponent<Container>();
        Assert.Equal(13, again.m_height);
        Assert.Equal(13, again.GetInventory().GetHeight());
    }

    [Fact]
    public void ServerCountsAModuleWhoseObjectIsUnloadedButNotOneThatIsGone()
    {
        // Runs as a client, so the row count the server confirms is checked separately from what
        // the client sees.
        Game.Start(server: false);
        GameObject heart = Game.Spawn("piece_chest_runevault", 0, 5);
        GameObject module = Game.Spawn("rv_module_iron", 2, 5);
        ZDO moduleZdo = module.GetComponent<ZNetView>().GetZDO();
        Game.Second();
        Inventory inventory = heart.GetComponent<Container>().GetInventory();
        ItemDrop.ItemData sword = Game.Item("SwordIron");
        // Position (7, 4) is the last cell of the fifth row, which exists only with the module's
        // rows (here 5 against 2 without).
        inventory.AddItem(sword, new Vector2i(7, 4));

        // A stack in a row that only the module gives stays there while the module's object is unloaded.
        Object.Destroy(module);
        Engine.Wait(6f);
        Assert.Equal((5, new Vector2i(7, 4)), (inventory.GetHeight(), sword.m_gridPos));
        module = ZNetScene.instance.CreateObject(moduleZdo);
        // The sword plus 29 more makes 30 single stacks, more than the 16 cells of two 8-wide
        // rows.
        for (int i = 0; i < 29; i++)
            inventory.AddItem(Game.Item("SwordIron"));

        // The client holds 30 stacks, more than the 2 rows it counts without the module's object.
        Object.Destroy(module);
        Engine.Wait(6f);
        Assert.Equal((5, 30), (inventory.GetHeight(), inventory.NrOfItems()));

        // Once the module's ZDO is gone as well, the server confirms 2 rows and the rest is dropped.
        ZDOMan.instance.DestroyZDO(moduleZdo);
        Engine.Wait(6f);
        // Two rows of eight keep 16 of the 30 stacks, so 14 are dropped.
        Assert.Equal((2, 16), (inventory.GetHeight(), inventory.NrOfItems()));
    }
}
