// The start: loads the companions named and Runevault through the stand-in loader, builds the
// stand-in's vanilla world, wakes ObjectDB and ZNetScene, spawns the player beside a workbench, then
// reads one command a line from standard input and prints what the game shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Command numbers #N map to index N−1 here. A destroyed object keeps its slot, and Unity's bool
/// test on it then reads false, so the numbers never shift.
/// </summary>
internal static class Program
{
    private static readonly List<GameObject> objects = new List<GameObject>();
    /// <summary>
    /// This list runs parallel to objects and holds each tracked object's ZDO at the time it was
    /// tracked, or null when it has no ZNetView. Respawn rebuilds an unloaded object from it.
    /// </summary>
    private static readonly List<ZDO> records = new List<ZDO>();
    private static Player player;
    /// <summary>
    /// This is the piece from the last ghost command. Place reads it, and "ghost off" clears it.
    /// </summary>
    private static Piece ghost;

    // A name with spaces, such as a field or button, is written in double quotes.
    private const string Help =
        "give ITEM [N] [magic NAME | unidentified] | craft ITEM | equip ITEM | menu | key NAME | ghost PIECE X Y Z | ghost off | place\n" +
        "spawn PREFAB X Y Z | dismantle #N | unload #N | respawn #N | hover #N | put #N ITEM [N] [at X Y] [magic NAME | unidentified] | open #N | close | panel | click NAME [K]\n" +
        "type FIELD TEXT | press KEY | scroll N | drag X Y X2 Y2 [AMOUNT] | wait SECONDS | move X Y Z | rings | inventory #N|player | drops | chests | models PREFAB";

    private static int Main(string[] args)
    {
        if (args.Contains("--nographics")) Engine.CommandLine = new[] { "valheim_server", "-nographics" };
        var plugins = new List<Type>();
        // Companion names are the words after --with, up to the next option. Without --with,
        // IndexOf gives −1, so i starts at 0 and the i > 0 test ends the loop at once. Example:
        // "--with epicloot --client" yields only epicloot.
        for (int i = Array.IndexOf(args, "--with") + 1; i > 0 && i < args.Length && !args[i].StartsWith("--"); i++)
        {
            if (args[i] == "pathofvalheiman") plugins.Add(typeof(PassiveTree.PathOfValheiman));
            else if (args[i] == "epicloot") plugins.Add(typeof(EpicLoot.EpicLootPlugin));
            else { Console.WriteLine("Unknown companion " + args[i] + " (pathofvalheiman, epicloot)"); return 2; }
        }
        bool client = args.Contains("--client");
        // Distinct drops a companion named twice, which would otherwise make Load's ToDictionary
        // throw on the repeated GUID. Runevault is listed last, but Load still places each plug-in
        // after any listed plug-in it depends on.
        Chainloader.Load(plugins.Distinct().Append(typeof(Runevault.Plugin)).ToArray());
        // The world is built as a server unless --client is given.
        var (db, scene) = StandIn.NewWorld(!client);
        // These are activated only after Chainloader.Load, so their start-up runs with the
        // plug-ins already loaded.
        db.gameObject.SetActive(true);
        scene.gameObject.SetActive(true);
        // The workbench is tracked before anything else, so it is always #1, as the greeting says.
        Track(Object.Instantiate(StandIn.Prefab("piece_workbench"), new Vector3(0, 0, -3), Quaternion.identity));
        player = StandIn.SpawnPlayer(Vector3.zero);
        Engine.Frame();
        Console.WriteLine((client ? "Client of a loopback server" : "Server") + ": player at (0, 0, 0), workbench #1 at (0, 0, -3). Commands:\n" + Help);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped, so a command script piped in can
            // carry comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // This records how many HUD messages existed before the command, so only the messages
            // it adds get printed after it.
            int shown = MessageHud.instance.m_shown.Count;
            // Words are split at spaces; a name with spaces is written in double quotes.
            string[] words = System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            try { Run(words); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException) { Console.WriteLine("  " + e.Message); }
            foreach (string message in MessageHud.instance.m_shown.Skip(shown)) Console.WriteLine("  message " + message);
        }
        return 0;
    }

    /// <summary>
    /// A missing word becomes an ArgumentException that carries the command list, which the loop
    /// prints.
    /// </summary>
    private static string Arg(string[] a, int i, string what) => i < a.Length ? a[i] : throw new ArgumentException("Missing " + what + ". Commands:\n" + Help);
    /// <summary>
    /// Numbers are parsed with the invariant culture, so "1.5" reads the same under any machine
    /// locale. A non-number gives a FormatException, which the loop reports.
    /// </summary>
    private static int Int(string[] a, int i, string what) => int.Parse(Arg(a, i, what), CultureInfo.InvariantCulture);
    private static float Float(string[] a, int i, string what) => float.Parse(Arg(a, i, what), CultureInfo.InvariantCulture);
    private static Vector3 At(string[] a, int i) => new Vector3(Float(a, i, "x"), Float(a, i + 1, "y"), Float(a, i + 2, "z"));
    private static string Local(string text) => Localization.instance.Localize(text);

    /// <summary>
    /// This returns the new object's number, which is the count after the add: the first tracked
    /// object is #1.
    /// </summary>
    private static int Track(GameObject go)
    {
        objects.Add(go);
        records.Add(go.GetComponent<ZNetView>()?.GetZDO());
        return objects.Count;
    }

    private static int Id(string[] a, int i)
    {
        string id = Arg(a, i, "object #N");
        // Only "#" followed by 1 to the count is accepted. With four tracked objects, "#0", "#5"
        // and "3" all throw. Unloaded objects still count.
        return id.StartsWith("#") && int.TryParse(id.Substring(1), out int n) && n >= 1 && n <= objects.Count ? n - 1 : throw new ArgumentException("No object " + id);
    }

    private static GameObject Loaded(string[] a, int i)
    {
        int n = Id(a, i);
        // A destroyed UnityEngine.Object tests false, so an unloaded #N is refused here even
        // though its slot remains.
        return objects[n] ? objects[n] : throw new ArgumentException("#" + (n + 1) + " is not loaded");
    }

    private static Container Box(string[] a, int i) => Loaded(a, i).GetComponent<Container>() ?? throw new ArgumentException(a[i] + " is not a container");

    /// <summary>
    /// This takes the first item prefab whose name matches, ignoring case.
    /// </summary>
    private static GameObject ItemPrefab(string name) =>
        ObjectDB.instance.m_items.FirstOrDefault(p => p.name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No item " + name);

    private static void Run(string[] a)
    {
        Inventory mine = player.GetInventory();
        switch (a[0])
        {
            case "give":
            {
                GameObject prefab = ItemPrefab(Arg(a, 1, "item"));
                // The third word is an amount unless it starts a magic or unidentified option, so
                // "give Wood magic Fine" gives 1.
                int left = a.Length > 2 && a[2] != "magic" && a[2] != "unidentified" ? Int(a, 2, "amount") : 1;
                // The amount is split into stacks no bigger than the item's max stack size.
                // Example: 120 of an item stacking to 50 adds 50, then 50, then 20.
                while (left > 0)
                {
                    ItemDrop.ItemData item = Stack(prefab, left, a);
                    // This sets the stack size and subtracts it from what is left in one step.
                    left -= item.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
                    // Adding stops at the first stack the inventory refuses. Stacks added before
                    // it stay.
                    if (!mine.AddItem(item)) { Console.WriteLine("  inventory full"); break; }
                }
                // The count is by the shared item name, so it totals every stack of that item the
                // player holds.
                Console.WriteLine("  player has " + mine.CountItems(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + " " + prefab.name);
                break;
            }
            case "craft":
            {
                // Recipes without an item are skipped, and the first recipe whose item prefab name
                // matches is used.
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item && r.m_item.name.Equals(Arg(a, 1, "item"), StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("No recipe for " + a[1]);
                // Craft returns null on success, or otherwise a text to localize that says why it
                // refused.
                string refused = ObjectDB.instance.Craft(player, recipe);
                Console.WriteLine(refused == null ? "  crafted " + Local(recipe.m_item.m_itemData.m_shared.m_name) : "  " + Local(refused));
                break;
            }
            case "equip":
            {
                // Only items with an m_dropPrefab are matched, which is why Stack sets it on every
                // item given.
                ItemDrop.ItemData item = mine.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name.Equals(Arg(a, 1, "item"), StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("The player has no " + Arg(a, 1, "item"));
                player.EquipItem(item);
                Engine.Frame();
                Console.WriteLine("  equipped " + Local(item.m_shared.m_name) + (player.InPlaceMode() ? ", build menu open" : ""));
                break;
            }
            case "menu":
                if (!player.InPlaceMode()) throw new ArgumentException("No build tool equipped");
                // This lists the equipped tool's build pieces, judged by the CanBuild requirement
                // mode.
                foreach (Piece piece in player.GetBuildPieces().m_pieces.Select(p => p.GetComponent<Piece>()))
                    Console.WriteLine("  " + piece.name + " (" + Local(piece.m_name) + "): " + (player.HaveRequirements(piece, Player.RequirementMode.CanBuild) ? "can build" : "cannot build"));
                break;
            case "key":
                ZoneSystem.instance.SetGlobalKey(Arg(a, 1, "key"));
                Console.WriteLine("  world key " + a[1] + " set");
                break;
            case "ghost":
                // "ghost off" clears both the stored piece and the player's placement ghost.
                if (Arg(a, 1, "piece") == "off") { ghost = null; player.SetupPlacementGhost(null, default); Console.WriteLine("  no ghost"); break; }
                // The piece must be in the equipped tool's build menu, matched by exact,
                // case-sensitive prefab name. With no build tool equipped, the lookup gives null
                // and the command is refused.
                Piece chosen = (player.InPlaceMode() ? player.GetBuildPieces().m_pieces.FirstOrDefault(p => p.name == a[1]) : null)?.GetComponent<Piece>()
                    ?? throw new ArgumentException(a[1] + " is not in the build menu");
                player.SetupPlacementGhost(chosen, At(a, 2));
                ghost = chosen;
                Engine.Frame();
                Console.WriteLine("  ghost of " + ghost.name + " at " + At(a, 2));
                break;
            case "place":
            {
                if (!ghost) throw new ArgumentException("No placement ghost");
                int before = Piece.s_allPieces.Count;
                if (!player.TryPlacePiece(ghost)) { Console.WriteLine("  not placed"); break; }
                // TryPlacePiece gives only a bool, so the placed piece is taken as the last entry
                // of Piece.s_allPieces.
                GameObject placed = Piece.s_allPieces[Piece.s_allPieces.Count - 1].gameObject;
                int n = Track(placed);
                Engine.Frame();
                Console.WriteLine("  placed #" + n + " " + Utils.GetPrefabName(placed) + " at " + placed.transform.position);
                break;
            }
            case "dismantle":
                if (!player.InPlaceMode()) throw new ArgumentException("No build tool equipped");
                // RemovePiece acts on the hovered object, so the target is made the hover first.
                player.SetHover(Loaded(a, 1));
                Console.WriteLine(player.RemovePiece() ? "  dismantled " + a[1] : "  not dismantled");
                Engine.Frame();
                break;
            case "unload":
                // The ZDO in records survives, so "respawn #N" can bring the object back under the
                // same number. Unity defers Destroy to the end of the frame, so a frame runs
                // before the report.
                Object.Destroy(Loaded(a, 1));
                Engine.Frame();
                Console.WriteLine("  unloaded " + a[1] + "; its ZDO stays");
                break;
            case "spawn":
            {
                // The game spawns what a loading zone holds, such as a retired seal from an older world.
                GameObject prefab = ZNetScene.instance.GetPrefab(Arg(a, 1, "prefab")) ?? throw new ArgumentException("No prefab " + a[1]);
                Console.WriteLine("  spawned #" + Track(Object.Instantiate(prefab, At(a, 2), Quaternion.identity)) + " " + a[1]);
                Engine.Frame();
                break;
            }
            case "respawn":
            {
                int n = Id(a, 1);
                // Respawn is refused while the object is still loaded, when it never had a ZDO, or
                // when its ZDO is no longer valid.
                if (objects[n] || records[n] == null || !records[n].IsValid()) throw new ArgumentException(a[1] + " is loaded or has no ZDO");
                // The recreated object takes the old slot, so #N keeps naming it.
                objects[n] = ZNetScene.instance.CreateObject(records[n]);
                Engine.Frame();
                Console.WriteLine("  " + a[1] + " spawned again from its ZDO");
                break;
            }
            case "hover":
            {
                GameObject target = Loaded(a, 1);
                player.SetHover(target);
                Engine.Frame();
                // The search covers the target and its parents. Multi-line hover text is
                // re-indented to match the rest of the output.
                Hoverable hoverable = target.GetComponentInParent<Hoverable>();
                Console.WriteLine(hoverable == null ? "  (nothing to show)" : "  " + hoverable.GetHoverText().Replace("\n", "\n  "));
                break;
            }
            case "put":
            {
                // Without a slot the amount goes in as full stacks, each as the game adds it.
                Inventory inventory = Box(a, 1).GetInventory();
                GameObject prefab = ItemPrefab(Arg(a, 2, "item"));
                // The fourth word is an amount unless it is an option word. IndexOf gives −1
                // without "at", so the test is at > 0. Example: "put #2 Wood 30 at 1 0" puts 30
                // Wood in slot (1, 0).
                int amount = a.Length > 3 && a[3] != "magic" && a[3] != "unidentified" && a[3] != "at" ? Int(a, 3, "amount") : 1, at = Array.IndexOf(a, "at"), put = 0;
                // The loop ends once a stack is refused or the full amount has been put.
                for (bool done = true; done && put < amount;)
                {
                    ItemDrop.ItemData item = Stack(prefab, amount, a);
                    int stack = item.m_stack = Math.Min(amount - put, item.m_shared.m_maxStackSize);
                    // With "at", every stack is aimed at the same slot X Y. Without it, a stack is
                    // added only if CanAddItem accepts it first.
                    done = at > 0 ? inventory.AddItem(item, new Vector2i(Int(a, at + 1, "x"), Int(a, at + 2, "y"))) : inventory.CanAddItem(item) && inventory.AddItem(item);
                    // Only accepted stacks count, so "refused" means that not even the first stack
                    // went in.
                    if (done) put += stack;
                }
                Console.WriteLine((put == 0 ? "  refused " : "  put " + put + " of ") + amount + " " + prefab.name + "; " + inventory.GetEmptySlots() + " free slots, " + inventory.NrOfItems() + " stacks");
                break;
            }
            case "open":
            {
                // The box counts as opened only if Interact succeeds and, a frame later, the
                // inventory screen shows a container.
                bool opened = Box(a, 1).Interact(player, false, false);
                Engine.Frame();
                Console.WriteLine(opened && InventoryGui.instance.IsContainerOpen() ? "  opened " + a[1] : "  not opened");
                Panel();
                break;
            }
            case "close":
                InventoryGui.instance.Hide();
                Engine.Frame();
                Panel();
                break;
            case "panel":
                Panel();
                break;
            case "click":
            {
                string name = Arg(a, 1, "button");
                int k = a.Length > 2 ? Int(a, 2, "index") : 1;
                // This picks the K-th shown button with that name, counting from 1. K of 0 or less
                // acts as 1, because Skip with a count below 1 skips nothing.
                Button button = Shown<Button>().Where(b => b.name == name).Skip(k - 1).FirstOrDefault() ?? throw new ArgumentException("No button " + name + " shown");
                button.OnPointerClick(new PointerEventData());
                Engine.Frame();
                Panel();
                break;
            }
            case "type":
            {
                // The click focuses the field. The remaining words, joined by single spaces, are
                // then typed, and a focused field reads the typed text in its LateUpdate during
                // the next frame.
                TMP_InputField field = Shown<TMP_InputField>().FirstOrDefault(f => f.name == Arg(a, 1, "field")) ?? throw new ArgumentException("No field " + Arg(a, 1, "field") + " shown");
                field.OnPointerClick(new PointerEventData());
                UnityEngine.Input.Type(string.Join(" ", a.Skip(2)));
                Engine.Frame();
                Panel();
                break;
            }
            case "press":
                // Key names parse ignoring case. A plain number is refused because Enum.TryParse
                // would accept any number as a KeyCode value.
                UnityEngine.Input.Press(Enum.TryParse(Arg(a, 1, "key"), true, out KeyCode key) && !int.TryParse(a[1], out _) ? key : throw new ArgumentException("No key " + a[1]));
                Engine.Frame();
                Panel();
                break;
            case "scroll":
            {
                ScrollRect scroll = Shown<ScrollRect>().FirstOrDefault() ?? throw new ArgumentException("No list shown");
                // The notch count is negated into scrollDelta.y. Example: "scroll 3" with
                // sensitivity 1 raises the content's anchored y by 3, clamped to the hidden
                // height, moving further down the list.
                scroll.OnScroll(new PointerEventData { scrollDelta = new Vector2(0, -Float(a, 1, "notches")) });
                Engine.Frame();
                Panel();
                break;
            }
            case "drag":
            {
                InventoryGrid grid = InventoryGui.instance.ContainerGrid;
                // Drag works only on the open container's grid.
                Inventory inventory = InventoryGui.instance.IsContainerOpen() ? grid.GetInventory() : throw new ArgumentException("No container open");
                ItemDrop.ItemData item = inventory.GetItemAt(Int(a, 1, "x"), Int(a, 2, "y")) ?? throw new ArgumentException("No stack at " + a[1] + ", " + a[2]);
                var to = new Vector2i(Int(a, 3, "x2"), Int(a, 4, "y2"));
                if (to.x < 0 || to.y < 0 || to.x >= inventory.GetWidth() || to.y >= inventory.GetHeight()) throw new ArgumentException("No slot " + to);
                // Without an amount, the whole stack at X Y is dragged.
                int amount = a.Length > 5 ? Int(a, 5, "amount") : item.m_stack;
                if (amount < 1) throw new ArgumentException("Amount must be at least 1");
                // The item is first picked up as a drag of that amount. The grid's selection
                // callback then drops it on the target slot, passing that slot's current item, or
                // null when the slot is empty.
                InventoryGui.instance.SetupDragItem(item, inventory, amount);
                grid.m_onSelected(grid, inventory.GetItemAt(to.x, to.y), to, InventoryGrid.Modifier.Select);
                Engine.Frame();
                Contents(inventory);
                break;
            }
            case "wait":
                Engine.Wait(Float(a, 1, "seconds"));
                Console.WriteLine("  " + a[1] + " s later");
                break;
            case "move":
                // The player is moved directly, and a frame runs so the position counts before the
                // next command.
                player.transform.position = At(a, 1);
                Engine.Frame();
                Console.WriteLine("  player at " + player.transform.position);
                break;
            case "rings":
            {
                var rings = Object.FindObjectsOfType<LineRenderer>().Where(r => r.name == "Runevault link highlight").ToList();
                // The first point's x is printed as the radius. This holds for a ring whose points
                // are local and start on the x axis.
                foreach (LineRenderer ring in rings) Console.WriteLine("  ring of radius " + ring.GetPosition(0).x.ToString("0.##", CultureInfo.InvariantCulture) + " at " + ring.transform.position);
                if (rings.Count == 0) Console.WriteLine("  no rings");
                break;
            }
            case "inventory":
                // The word "player" shows the player's inventory. Any other word must name a
                // tracked container.
                Contents(Arg(a, 1, "#N or player") == "player" ? mine : Box(a, 1).GetInventory());
                break;
            case "drops":
            {
                var drops = Object.FindObjectsOfType<ItemDrop>();
                foreach (ItemDrop drop in drops) Console.WriteLine("  " + Local(drop.m_itemData.m_shared.m_name) + " x" + drop.m_itemData.m_stack + " at " + drop.transform.position);
                Console.WriteLine("  " + drops.Length + " stacks on the ground");
                break;
            }
            case "models":
            {
                // The meshes a prefab draws and collides with, and its icon.
                GameObject prefab = ZNetScene.instance.GetPrefab(Arg(a, 1, "prefab")) ?? throw new ArgumentException("No prefab " + a[1]);
                // The true argument includes inactive children, so hidden meshes are listed too.
                foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                    Console.WriteLine("  mesh " + filter.name + ": " + (filter.sharedMesh ? filter.sharedMesh.name : "none"));
                foreach (MeshCollider collider in prefab.GetComponentsInChildren<MeshCollider>(true))
                    Console.WriteLine("  collision " + collider.name + ": " + (collider.sharedMesh ? collider.sharedMesh.name : "none"));
                Piece piece = prefab.GetComponent<Piece>();
                // A piece shows its own icon. Any other prefab is read as an item and shows its
                // item icon.
                Sprite icon = piece ? piece.m_icon : prefab.GetComponent<ItemDrop>().m_itemData.GetIcon();
                Console.WriteLine("  icon: " + (icon ? icon.name : "none"));
                break;
            }
            case "chests":
                // Chests are numbered by their tracking slot. A chest the program never tracked
                // shows as #0, because IndexOf gives −1.
                Console.WriteLine("  Path of Valheiman chests: " + string.Join(", ", PassiveTree.Conveniences.chests.Select(c => "#" + (objects.IndexOf(c.gameObject) + 1) + " " + Utils.GetPrefabName(c.gameObject))));
                break;
            default:
                throw new ArgumentException("Unknown command " + a[0] + ". Commands:\n" + Help);
        }
    }

    // A new stack of an item; "magic NAME" or "unidentified" in the command makes it an EpicLoot magic item.
    private static ItemDrop.ItemData Stack(GameObject prefab, int amount, string[] a)
    {
        // Setting m_dropPrefab lets equip find the stack later by prefab name.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        int magic = Array.IndexOf(a, "magic");
        // The display name is every word after "magic". Example: "give SwordIron magic Storm Edge"
        // names it "Storm Edge".
        if (magic > 0) EpicLoot.ItemDataExtensions.SaveMagicItem(item, new EpicLoot.MagicItem { DisplayName = string.Join(" ", a.Skip(magic + 1)) });
        if (a.Contains("unidentified")) EpicLoot.ItemDataExtensions.SaveMagicItem(item, new EpicLoot.MagicItem { IsUnidentified = true });
        return item;
    }

    private static void Contents(Inventory inventory)
    {
        Console.WriteLine("  " + inventory.GetWidth() + " x " + inventory.GetHeight() + ", " + inventory.NrOfItems() + " stacks:");
        // Stacks are listed row by row, left to right within each row.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            Console.WriteLine("    " + item.m_gridPos + " " + Local(item.m_shared.m_name) + " x" + item.m_stack);
    }

    private static IEnumerable<T> Shown<T>() where T : Behaviour =>
        InventoryGui.instance.GetComponentsInChildren<T>().Where(b => b.isActiveAndEnabled);

    // Prints the container panel as a player sees it: texts, fields and buttons, in layout order.
    private static void Panel()
    {
        RectTransform panel = InventoryGui.instance.m_container;
        // An inactive container panel means no container is open, so nothing is walked.
        if (!panel.gameObject.activeInHierarchy) { Console.WriteLine("  (no container open)"); return; }
        Walk(panel);
    }

    private static void Walk(Transform node)
    {
        // The walk is depth-first in hierarchy order. A hidden node hides its whole subtree.
        if (!node.gameObject.activeInHierarchy) return;
        var grid = node.GetComponent<InventoryGrid>();
        var button = node.GetComponent<Button>();
        var field = node.GetComponent<TMP_InputField>();
        var text = node.GetComponent<TMP_Text>();
        // Grids and fields print one line and return, so their children are never listed.
        if (grid) { Console.WriteLine("  grid: " + grid.GetInventory().GetWidth() + " x " + grid.GetInventory().GetHeight()); return; }
        if (field) { Console.WriteLine("  " + node.name + ": \"" + field.text + "\"" + (field.isFocused ? " (typing)" : "")); return; }
        if (button)
        {
            // Labels come only from the button's direct children that show text.
            var labels = node.Cast<Transform>().Select(c => c.GetComponent<TMP_Text>()).Where(t => t && t.isActiveAndEnabled && t.text.Length > 0).Select(t => t.text);
            Console.WriteLine("  [" + node.name + "] " + string.Join(" | ", labels) + (button.interactable ? "" : " (disabled)"));
        }
        else if (text && text.isActiveAndEnabled && text.text.Length > 0 && !(node.parent && node.parent.GetComponent<Button>())) Console.WriteLine("  " + node.name + ": " + text.text);
        foreach (Transform child in node) Walk(child);
    }
}
