using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class CapacityTests
{
    [Fact]
    public void BronzeModuleWaitsForEikthyr()
    {
        Player player = Game.Start();
        Inventory mine = player.GetInventory();
        foreach (var (item, n) in new[] { ("Wood", 50), ("Wood", 50), ("Resin", 20), ("Bronze", 10) })
            mine.AddItem(Game.Item(item, n));
        player.EquipItem(mine.AddItem(ObjectDB.instance.GetItemPrefab("RunevaultHammer"), 1));
        Piece Piece(string id) => player.GetBuildPieces().m_pieces.Single(p => p.name == id).GetComponent<Piece>();
        Piece bronze = Piece("rv_module_bronze");
        bool Place(Piece piece, float x)
        {
            player.SetupPlacementGhost(piece, new Vector3(x, 0, 3));
            return player.TryPlacePiece(piece);
        }

        Assert.False(player.HaveRequirements(bronze, Player.RequirementMode.CanBuild));
        Assert.False(Place(bronze, -2));
        Assert.Equal("Center: Defeat Eikthyr to build this upgrade.", MessageHud.instance.m_shown.Last());
        Assert.True(Place(Piece("piece_chest_runevault"), 0));
        Assert.True(Place(Piece("rv_module_wood"), 2));

        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Assert.True(player.HaveRequirements(bronze, Player.RequirementMode.CanBuild));
        Assert.True(Place(bronze, -2));
    }

    [Fact]
    public void ServerShrinkCompactsThenDropsSixAFrame()
    {
        Player player = Game.Start();
        // Two Wood modules give 4 rows, so more than 6 stacks overflow when both are dismantled.
        var (heart, modules) = Vault(0, 2);
        Inventory inv = heart.GetInventory();
        for (int slot = 0; slot < 16; slot++)
            if (slot != 5 && slot != 10)
                Put(inv, "Stone", slot % 8, slot / 8);
        ItemDrop.ItemData silver = Put(inv, "Silver", 0, 3), iron = Put(inv, "Iron", 6, 2), bronze = Put(inv, "Bronze", 3, 2);
        for (int x = 1; x < 8; x++)
            Put(inv, "Wood", x, 3);
        Dismantle(player, modules);

        int before = Drops().Length;
        var perFrame = new List<int>();
        for (int i = 0; i < 90; i++)
        {
            Engine.Frame();
            perFrame.Add(Drops().Length - before);
            before += perFrame[i];
        }
        // Row 2's stacks fill the two gaps in reading order; Silver at (0, 3) comes later and drops.
        Assert.Equal(2, inv.GetHeight());
        Assert.Same(bronze, inv.GetItemAt(5, 0));
        Assert.Same(iron, inv.GetItemAt(2, 1));
        // The drops run frame after frame, never more than 6 in one.
        int first = perFrame.FindIndex(n => n > 0), last = perFrame.FindLastIndex(n => n > 0);
        Assert.All(perFrame.GetRange(first, last - first + 1), n => Assert.InRange(n, 1, 6));
        Assert.Equal(8, perFrame.Sum());
        Assert.Equal(16, inv.NrOfItems());
        Assert.Contains(Drops(), d => d.m_itemData.m_shared.m_name == silver.m_shared.m_name);
    }

    [Fact]
    public void ClientKeepsRowsUntilServerAnswers()
    {
        Player player = Game.Start(server: false);
        var (heart, modules) = Vault(0, 1);
        for (int slot = 0; slot < 20; slot++)
            Put(heart.GetInventory(), "Stone", slot % 8, slot / 8);
        Dismantle(player, modules);
        int drops = Drops().Length;

        // On the first refresh that sees the module gone, the client only asks the server.
        for (int i = 0; i < 60 && !heart.GetHoverText().Contains("\n0 linked modules"); i++)
            Engine.Frame();
        Assert.Contains("\n0 linked modules", heart.GetHoverText());
        Assert.Equal(3, heart.GetInventory().GetHeight());
        Assert.Equal(drops, Drops().Length);

        Engine.Wait(3);
        Assert.Equal(2, heart.GetInventory().GetHeight());
        Assert.Equal(16, heart.GetInventory().NrOfItems());
        Assert.Equal(drops + 4, Drops().Length);
    }

    [Fact]
    public void OverflowingHeartDepositsAndDrags()
    {
        Player player = Game.Start();
        var (heart, modules) = Vault(0, 2);
        Inventory inv = heart.GetInventory();
        Put(inv, "Wood", 0, 0, 10);
        for (int slot = 1; slot < 16; slot++)
            Put(inv, "Stone", slot % 8, slot / 8);
        ItemDrop.ItemData silver = Put(inv, "Silver", 0, 2), wood = Put(inv, "Wood", 1, 2, 20);
        for (int slot = 18; slot < 26; slot++)
            Put(inv, "Stone", slot % 8, slot / 8);
        Assert.True(heart.Interact(player, false, false));
        Dismantle(player, modules);

        // The heart overflows from the frame it shrinks until its drops finish, at most 6 a frame
        // from the last stacks; 10 overflow, so the first ones are still there after that frame.
        for (int i = 0; i < 60 && inv.GetHeight() > 2; i++)
            Engine.Frame();
        Assert.Equal(2, inv.GetHeight());
        Assert.InRange(inv.NrOfItems(), 20, 25);
        Assert.False(inv.AddItem(Game.Item("Stone"), new Vector2i(7, 3)));
        Assert.Equal(0, inv.GetEmptySlots());
        ItemDrop.ItemData more = Game.Item("Wood", 5);
        Assert.True(inv.CanAddItem(more));
        Assert.True(inv.AddItem(more));
        Assert.Equal(15, inv.GetItemAt(0, 0).m_stack);

        // A whole overflow stack dropped on another item would swap it out of the grid: refused.
        ItemDrop.ItemData stone = inv.GetItemAt(1, 0);
        Drag(inv, silver, 1, 1, 0);
        Assert.Equal(new Vector2i(0, 2), silver.m_gridPos);
        Assert.Same(stone, inv.GetItemAt(1, 0));
        // A split and a whole-stack merge onto the same item go through.
        Drag(inv, wood, 5, 0, 0);
        Assert.Equal(20, inv.GetItemAt(0, 0).m_stack);
        Assert.Equal(15, wood.m_stack);
        Drag(inv, wood, 15, 0, 0);
        Assert.Equal(35, inv.GetItemAt(0, 0).m_stack);
        Assert.DoesNotContain(wood, inv.GetAllItems());
    }

    // A heart with Wood modules 2 m apart in a row, linked after a second of frames.
    private static (Container, GameObject[]) Vault(float x, int modules)
    {
        Container heart = Game.Spawn("piece_chest_runevault", x, 2).GetComponent<Container>();
        GameObject[] parts = Enumerable.Range(1, modules).Select(i => Game.Spawn("rv_module_wood", x + 2 * i, 2)).ToArray();
        Game.Second();
        Assert.Equal(2 + modules, heart.GetInventory().GetHeight());
        return (heart, parts);
    }

    private static ItemDrop.ItemData Put(Inventory inv, string prefab, int x, int y, int stack = 1)
    {
        ItemDrop.ItemData item = Game.Item(prefab, stack);
        Assert.True(inv.AddItem(item, new Vector2i(x, y)));
        return item;
    }

    private static void Dismantle(Player player, GameObject[] parts)
    {
        foreach (GameObject part in parts)
        {
            player.SetHover(part);
            Assert.True(player.RemovePiece());
        }
    }

    // Drops a dragged amount of a stack on a slot of the open panel, as the game's drag does.
    private static void Drag(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y)
    {
        InventoryGrid grid = InventoryGui.instance.ContainerGrid;
        Assert.Same(inv, grid.GetInventory());
        InventoryGui.instance.SetupDragItem(item, inv, amount);
        grid.m_onSelected(grid, inv.GetItemAt(x, y), new Vector2i(x, y), InventoryGrid.Modifier.Select);
    }

    private static ItemDrop[] Drops() => Object.FindObjectsOfType<ItemDrop>();
}
