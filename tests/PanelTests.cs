/*
 * Drives a heart's container panel through pointer and keyboard events, then checks what the panel
 * shows and what the heart stores. The lookup helpers search only active, enabled components under
 * InventoryGui.instance by object name. A control that has been hidden therefore reads as missing,
 * and tests assert that a field or menu closed by finding null. Every simulated click, keystroke
 * or typed string is followed by Engine.Frame before the next lookup. Put places one stack at an
 * exact grid cell and returns it, so later asserts can read where sorting moved it.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class PanelTests
{
    /// <summary>
    /// GetComponentsInChildren already skips inactive objects; the isActiveAndEnabled filter also
    /// drops components that are disabled on active ones.
    /// </summary>
    private static IEnumerable<T> Shown<T>() where T : Behaviour =>
        InventoryGui.instance.GetComponentsInChildren<T>().Where(b => b.isActiveAndEnabled);

    /// <summary>
    /// Returns null when no shown control has the name; with duplicates, the first in hierarchy
    /// order wins.
    /// </summary>
    private static T Find<T>(string name) where T : Behaviour => Shown<T>().FirstOrDefault(b => b.name == name);

    /// <summary>
    /// Text and Label dereference the lookup, so asking for a hidden control fails the test with a
    /// NullReferenceException rather than yielding empty text.
    /// </summary>
    private static string Text(string name) => Find<TMP_Text>(name).text;

    /// <summary>
    /// Uses the first TMP_Text under the button in hierarchy order as its caption.
    /// </summary>
    private static string Label(string button) => Find<Button>(button).GetComponentsInChildren<TMP_Text>().First().text;

    /// <summary>
    /// Search results are buttons named "Result"; hidden ones are excluded, so clearing the search
    /// leaves an empty array.
    /// </summary>
    private static Button[] Rows() => Shown<Button>().Where(b => b.name == "Result").ToArray();

    /// <summary>
    /// Reads the child text named "Item" rather than the first one, and throws if a row has none.
    /// </summary>
    private static string RowName(Button row) => row.GetComponentsInChildren<TMP_Text>().First(t => t.name == "Item").text;

    private static void Click(string name)
    {
        // The click goes straight to the button's handler with no raycast.
        Find<Button>(name).OnPointerClick(new PointerEventData());
        Engine.Frame();
    }

    private static void Type(string field, string text)
    {
        Find<TMP_InputField>(field).OnPointerClick(new PointerEventData());
        UnityEngine.Input.Type(text);
        Engine.Frame();
    }

    private static void Press(KeyCode key)
    {
        UnityEngine.Input.Press(key);
        Engine.Frame();
    }

    private static Container Heart(float x, float z, params string[] items)
    {
        var heart = Game.Spawn("piece_chest_runevault", x, z).GetComponent<Container>();
        // Each name becomes a stack of five, added wherever the inventory puts it; with no names
        // the heart starts empty.
        foreach (string item in items) heart.GetInventory().AddItem(Game.Item(item, 5));
        return heart;
    }

    private static void Open(Container heart)
    {
        // Asserting the result makes a refused open fail here instead of at a later lookup.
        Assert.True(heart.Interact(Player.m_localPlayer, false, false));
        Engine.Frame();
    }

    private static ItemDrop.ItemData Put(Container heart, string prefab, int stack, int x, int y)
    {
        ItemDrop.ItemData item = Game.Item(prefab, stack);
        // The assert catches an occupied or out-of-range cell.
        Assert.True(heart.GetInventory().AddItem(item, new Vector2i(x, y)));
        return item;
    }

    [Fact]
    public void RenameCleansTheNameAndCancelKeepsIt()
    {
        Game.Start();
        Container heart = Heart(0, 2);
        Open(heart);
        Click("Rename heart");
        // Angle brackets, the dollar sign and the tab are dropped and the ends trimmed, so "
        // <Ember> $Hall\t!  " keeps "Ember", one space, "Hall" and "!", giving "Ember Hall!".
        Type("Heart name input", "  <Ember> $Hall\t!  ");
        Press(KeyCode.Return);
        ZDO zdo = heart.GetComponent<ZNetView>().GetZDO();
        int key = "runevault.heartName.v1".GetStableHashCode();
        Assert.Equal("Ember Hall!", zdo.GetString(key));
        Assert.Equal("Ember Hall!", Text("Heart name"));
        // Return both saves and closes the editor, so the input field is no longer found.
        Assert.Null(Find<TMP_InputField>("Heart name input"));

        Click("Rename heart");
        Type("Heart name input", "Other");
        // Cancel discards "Other"; the ZDO and the label keep the earlier name.
        Click("Cancel");
        Assert.Equal("Ember Hall!", zdo.GetString(key));
        Assert.Equal("Ember Hall!", Text("Heart name"));
    }

    [Fact]
    public void SearchListsTakesClearsAndReportsNoMatch()
    {
        Player player = Game.Start();
        Container heart = Heart(0, 2, "Iron", "SwordIron", "ArrowIron", "Wood", "Raspberry");
        Open(heart);
        Type("Item name", "iron");
        // Matching ignores case: "iron" hits Iron, SwordIron and ArrowIron but not Wood or
        // Raspberry.
        Assert.Equal("3 stacks", Text("Match count"));
        Button[] rows = Rows();
        // Rows follow the order the stacks were added, and only the sword row carries the quality
        // suffix.
        Assert.Equal(new[] { "Iron", "Iron sword  ·  Q1", "Iron arrow" }, rows.Select(RowName));

        // Clicking a row takes its stack, as a click on its grid slot would.
        rows[0].OnPointerClick(new PointerEventData());
        Engine.Frame();
        // All five iron move to the player, and the count label and rows refresh at once to two
        // stacks.
        Assert.Equal(5, player.GetInventory().CountItems("$item_iron"));
        Assert.Equal(0, heart.GetInventory().CountItems("$item_iron"));
        Assert.Equal("2 stacks", Text("Match count"));
        Assert.Equal(2, Rows().Length);

        Click("Clear search");
        // Clearing empties the field, removes every row and makes the container grid active again.
        Assert.Equal("", Find<TMP_InputField>("Item name").text);
        Assert.Empty(Rows());
        Assert.True(InventoryGui.instance.ContainerGrid.gameObject.activeSelf);

        Type("Item name", "zzz");
        Assert.Equal("No matching items", Text("Empty results"));
        Assert.Empty(Rows());
    }

    [Fact]
    public void LargeHeartOpensInListViewAndTogglesToGrid()
    {
        Game.Start();
        Container heart = Heart(0, 2, "Wood");
        // Two gold modules beside the heart raise it to 18 rows, and the panel then opens in list
        // view with the grid hidden.
        Game.Spawn("rv_module_gold", 2, 2);
        Game.Spawn("rv_module_gold", -2, 2);
        Game.Second();
        Assert.Equal(18, heart.GetInventory().GetHeight());
        Open(heart);
        Transform results = InventoryGui.instance.m_container.Find("Runevault results");
        GameObject grid = InventoryGui.instance.ContainerGrid.gameObject;
        Assert.True(results.gameObject.activeSelf);
        Assert.False(grid.activeSelf);
        // With an empty query, list view shows every stack, here the single Wood row, and the
        // button names the view it switches to.
        Assert.Single(Rows());
        Assert.Equal("Grid", Label("View mode"));

        Click("View mode");
        Assert.False(results.gameObject.activeSelf);
        Assert.True(grid.activeSelf);
        Assert.Equal("List", Label("View mode"));
    }

    [Fact]
    public void SortByWeightPacksHeaviestFirstWithCooldown()
    {
        Game.Start();
        Container heart = Heart(0, 2);
        ItemDrop.ItemData berries = Put(heart, "Raspberry", 10, 7, 1);
        ItemDrop.ItemData wood = Put(heart, "Wood", 1, 3, 0);
        ItemDrop.ItemData iron = Put(heart, "Iron", 3, 5, 1);
        ItemDrop.ItemData mail = Put(heart, "ArmorIronChest", 1, 0, 1);
        Open(heart);
        Click("Sort heart");
        Click("Heaviest");
        // The slot index is y * 8 + x, so the expected 0 to 3 means the four stacks are packed
        // into the top row as iron, mail, wood, berries; mail, for instance, moves from (0,1) to
        // index 1.
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { iron, mail, wood, berries }.Select(i => i.m_gridPos.y * 8 + i.m_gridPos.x));

        // Within the second the button waits and neither opens the menu nor sorts.
        ItemDrop.ItemData metal = Put(heart, "BlackMetal", 30, 7, 1);
        Engine.Frame();
        // While the cooldown lasts, the caption counts down instead of naming the action.
        Assert.Equal("Wait 1s", Label("Sort heart"));
        Click("Sort heart");
        Assert.Null(Find<Button>("Heaviest"));
        Assert.Equal(new Vector2i(7, 1), metal.m_gridPos);

        Game.Second();
        Assert.Equal("Sort heart", Label("Sort heart"));
        // Once the second has passed, sorting runs again; the 30 black metal now leads and pushes
        // the iron to (1, 0).
        Click("Sort heart");
        Click("Heaviest");
        Assert.Equal(new Vector2i(0, 0), metal.m_gridPos);
        Assert.Equal(new Vector2i(1, 0), iron.m_gridPos);
    }

    [Fact]
    public void TypingDoesNotCloseThePanelAndEscapeCancelsFieldFirst()
    {
        Game.Start();
        Open(Heart(0, 2, "Wood"));
        GameObject panel = InventoryGui.instance.m_container.gameObject;
        Type("Item name", "e");
        TMP_InputField field = Find<TMP_InputField>("Item name");
        Assert.True(panel.activeSelf);
        Assert.Equal("e", field.text);

        // The first Escape only unfocuses the field; the container stays open until the second
        // one.
        Press(KeyCode.Escape);
        Assert.True(panel.activeSelf);
        Assert.False(field.isFocused);
        Assert.True(InventoryGui.instance.IsContainerOpen());

        Press(KeyCode.Escape);
        Assert.False(panel.activeSelf);
        Assert.False(InventoryGui.instance.IsContainerOpen());
    }

    [Fact]
    public void CompanionsSeeHeartsInReachAndMagicNames()
    {
        Player player = Game.Start(true, true, typeof(PassiveTree.PathOfValheiman), typeof(EpicLoot.EpicLootPlugin));
        Container near = Heart(0, 2);
        // Of the four hearts, only the near one qualifies: the others are farther off, marked in
        // use, or under a ward whose creator is 2002.
        Heart(0, 12);
        Heart(3, 0).SetInUse(true);
        Heart(-4, 0);
        var ward = new GameObject("guard_stone");
        ward.transform.position = new Vector3(-4, 0, 0);
        ward.AddComponent<Piece>().SetCreator(2002);
        ward.AddComponent<PrivateArea>().m_radius = 2;
        Engine.Frame();
        // The list is filled only while the Runevault hammer is equipped, and it empties again
        // when the hammer is unequipped.
        Assert.Empty(PassiveTree.Conveniences.chests);

        ItemDrop.ItemData hammer = ObjectDB.instance.GetItemPrefab("RunevaultHammer").GetComponent<ItemDrop>().m_itemData.Clone();
        player.EquipItem(hammer);
        Engine.Frame();
        Assert.Equal(new[] { near }, PassiveTree.Conveniences.chests);
        player.EquipItem(null);
        Engine.Frame();
        Assert.Empty(PassiveTree.Conveniences.chests);

        ItemDrop.ItemData sword = Put(near, "SwordIron", 1, 0, 0);
        EpicLoot.ItemDataExtensions.SaveMagicItem(sword, new EpicLoot.MagicItem { DisplayName = "Stormcaller" });
        ItemDrop.ItemData berries = Put(near, "Raspberry", 5, 1, 0);
        ItemDrop.ItemData mail = Put(near, "ArmorIronChest", 1, 2, 0);
        EpicLoot.ItemDataExtensions.SaveMagicItem(mail, new EpicLoot.MagicItem { DisplayName = "Thunderguard", IsUnidentified = true });
        Open(near);
        Type("Item name", "storm");
        // An identified magic item is found by its magic name and shown with it, plus the quality
        // suffix.
        Assert.Equal("Stormcaller  ·  Q1", RowName(Rows().Single()));
        Click("Clear search");
        Type("Item name", "thunder");
        // The unidentified item's magic name is not searchable, but the item is still found by its
        // base name through "scale".
        Assert.Equal("No matching items", Text("Empty results"));
        Click("Clear search");
        Type("Item name", "scale");
        Assert.Equal("Iron scale mail  ·  Q1", RowName(Rows().Single()));

        // Name order uses the magic name of identified items only.
        Click("Clear search");
        Click("Sort heart");
        Click("Name A–Z");
        // Name order puts "Iron scale mail" first, the berries second and "Stormcaller" last; had
        // the sword kept "Iron sword", it would have come second.
        Assert.Equal(new[] { 0, 1, 2 }, new[] { mail, berries, sword }.Select(i => i.m_gridPos.x));
    }
}
