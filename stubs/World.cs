// The stand-in's own set-up, not part of the game's API: the vanilla prefabs, items, recipes and
// words that the plug-in clones and uses, and a new world (network, scene registers, inventory
// panel, local player) for the host, laid out as the game's main scene holds them.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ItemDrop.ItemData;

/// <summary>
/// Builds once per process a hidden holder that survives scene loads. It holds item prefabs with
/// empty meshes and blank icons, two chests, a pole, a workbench, and a hammer whose piece table
/// lists four of these pieces. It also registers their words in Localization, and Prefabs maps each
/// id to its prefab. NewWorld unloads the scene and creates the network, zone system, message
/// display and inventory panel. It then returns ObjectDB and ZNetScene inactive, filled from the
/// items, the hammer recipe and Prefabs, for the caller to wake. SpawnPlayer makes the new player
/// the local one.
/// </summary>
public static class StandIn
{
    private static GameObject assets;
    private static readonly List<Recipe> recipes = new List<Recipe>();
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    private static readonly (string id, string token, string text, ItemType type, int stack, float weight)[] items =
    {
        ("Wood", "$item_wood", "Wood", ItemType.Material, 50, 2f),
        ("Stone", "$item_stone", "Stone", ItemType.Material, 50, 2f),
        ("Resin", "$item_resin", "Resin", ItemType.Material, 50, .3f),
        ("Bronze", "$item_bronze", "Bronze", ItemType.Material, 30, 6f),
        ("Iron", "$item_iron", "Iron", ItemType.Material, 30, 12f),
        ("Silver", "$item_silver", "Silver", ItemType.Material, 30, 12f),
        ("BlackMetal", "$item_blackmetal", "Black metal", ItemType.Material, 30, 12f),
        ("Eitr", "$item_eitr", "Refined eitr", ItemType.Material, 30, 3f),
        ("FlametalNew", "$item_flametal", "Flametal", ItemType.Material, 30, 12f),
        ("Gold", "$item_gold", "Bloodgold", ItemType.Material, 30, 12f),
        ("SwordIron", "$item_sword_iron", "Iron sword", ItemType.OneHandedWeapon, 1, 1.5f),
        ("ArmorIronChest", "$item_chest_iron", "Iron scale mail", ItemType.Chest, 1, 20f),
        ("ArrowIron", "$item_arrow_iron", "Iron arrow", ItemType.Ammo, 100, .1f),
        ("Raspberry", "$item_raspberries", "Raspberries", ItemType.Consumable, 50, .1f),
        ("TrophyDeer", "$item_trophy_deer", "Deer trophy", ItemType.Trophy, 20, 2f),
        ("Coins", "$item_coins", "Coins", ItemType.Misc, 999, 0f),
        ("Hammer", "$item_hammer", "Hammer", ItemType.Tool, 1, 2f)
    };

    private static readonly (string token, string text)[] words =
    {
        ("piece_chest", "Reinforced chest"), ("piece_chestwood", "Chest"), ("piece_woodpole", "Wood pole"),
        ("piece_workbench", "Workbench"), ("piece_container_empty", "Empty"), ("piece_container_open", "Open"),
        ("piece_noaccess", "You have no access"), ("KEY_Use", "E"), ("msg_missingrequirement", "Missing requirement"),
        ("msg_missingstation", "Requires a crafting station"), ("inventory_full", "Your inventory is full"), ("msg_privatezone", "This area is protected"),
        ("msg_cantremovenow", "Can't remove this now"), ("msg_cantopen", "You can't open this"), ("msg_unknown", "Unknown recipe")
    };

    public static GameObject Prefab(string name) => Prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    private static GameObject Make(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, components.Contains(typeof(RectTransform)) ? new[] { typeof(RectTransform) } : new Type[0]);
        go.transform.SetParent(parent, false);
        foreach (Type type in components.Where(t => t != typeof(RectTransform))) go.AddComponent(type);
        return go;
    }

    private static void Model(GameObject go, Shader shader)
    {
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = go.name };
    }

    private static Piece.Requirement Cost(string item, int amount) =>
        new Piece.Requirement { m_resItem = Prefabs[item].GetComponent<ItemDrop>(), m_amount = amount };

    private static T Piece<T>(string id, string token, params Piece.Requirement[] costs) where T : Component
    {
        GameObject go = Make(id, assets.transform, typeof(ZNetView), typeof(Piece), typeof(T));
        Piece piece = go.GetComponent<Piece>();
        piece.m_name = "$" + token;
        piece.m_resources = costs;
        Prefabs[id] = go;
        return go.GetComponent<T>();
    }

    private static Container Chest(string id, string token, int width, int height, Shader shader)
    {
        Container box = Piece<Container>(id, token, Cost("Wood", 10));
        box.m_name = "$" + token; box.m_width = width; box.m_height = height;
        box.m_closed = Make("Closed", box.transform);
        box.m_open = Make("Open", box.transform);
        Model(box.m_closed, shader);
        Model(box.m_open, shader);
        box.m_open.SetActive(false);
        return box;
    }

    // The vanilla assets are made once a process, as a game's assets are loaded once.
    private static void BuildAssets()
    {
        if (assets) return;
        assets = new GameObject("Valheim assets");
        assets.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(assets);
        Shader piece = Shader.Find("Custom/Piece");
        foreach (var (token, text) in words) Localization.instance.AddWord(token, text);
        foreach (var (id, token, text, type, stack, weight) in items)
        {
            GameObject go = Make(id, assets.transform, typeof(ZNetView), typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token; shared.m_itemType = type; shared.m_maxStackSize = stack; shared.m_weight = weight;
            shared.m_maxQuality = type == ItemType.OneHandedWeapon || type == ItemType.Chest ? 4 : 1;
            shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            Localization.instance.AddWord(token.Substring(1), text);
            Prefabs[id] = go;
        }
        Model(Make("hammer", Make("attach", Prefabs["Hammer"].transform).transform), piece);

        Container reinforced = Chest("piece_chest", "piece_chest", 6, 4, piece);
        Model(Make("ironchest", Make("New", reinforced.transform).transform), piece);
        Container wooden = Chest("piece_chest_wood", "piece_chestwood", 5, 2, piece);
        GameObject body = Make("woodchest", Make("New", wooden.transform, typeof(LODGroup)).transform);
        Model(body, piece);
        body.AddComponent<MeshCollider>().sharedMesh = body.GetComponent<MeshFilter>().sharedMesh;
        Model(Make("pole", Piece<Piece>("wood_pole", "piece_woodpole", Cost("Wood", 1)).transform), piece);
        CraftingStation bench = Piece<CraftingStation>("piece_workbench", "piece_workbench", Cost("Wood", 10));
        bench.m_name = "$piece_workbench";

        PieceTable table = Make("_HammerPieceTable", assets.transform, typeof(PieceTable)).GetComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { "piece_workbench", "piece_chest_wood", "piece_chest", "wood_pole" }.Select(p => Prefabs[p]));
        Prefabs["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Recipe hammer = ScriptableObject.CreateInstance<Recipe>();
        hammer.name = "Recipe_Hammer";
        hammer.m_item = Prefabs["Hammer"].GetComponent<ItemDrop>();
        hammer.m_resources = new[] { Cost("Wood", 3), Cost("Stone", 2) };
        recipes.Add(hammer);
    }

    /// <summary>
    /// Loads a new world: the network (a server, or a client of a loopback server), the zone
    /// system, the message display and the inventory panel, with ObjectDB and ZNetScene built but
    /// not yet awake, so the host wakes them in the order it chooses.
    /// </summary>
    public static (ObjectDB objectDB, ZNetScene scene) NewWorld(bool server)
    {
        Engine.UnloadScene();
        BuildAssets();
        ZNet net = Inactive<ZNet>("ZNet");
        net.m_isServer = server;
        net.gameObject.SetActive(true);
        new GameObject("ZoneSystem", typeof(ZoneSystem));
        new GameObject("MessageHud", typeof(MessageHud));
        BuildGui();
        ObjectDB db = Inactive<ObjectDB>("ObjectDB");
        db.m_items = items.Select(i => Prefabs[i.id]).ToList();
        db.m_recipes = recipes.ToList();
        ZNetScene scene = Inactive<ZNetScene>("_NetScene");
        scene.m_prefabs = Prefabs.Values.ToList();
        return (db, scene);
    }

    private static T Inactive<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
    {
        var r = (RectTransform)Make(name, parent, typeof(RectTransform)).transform;
        r.anchorMin = min; r.anchorMax = max; r.offsetMin = offsetMin; r.offsetMax = offsetMax;
        return r;
    }

    // The container panel is 600 by 450: the name on top, and the grid below it with its scrollbar.
    private static void BuildGui()
    {
        var root = new GameObject("InventoryGui", typeof(RectTransform));
        root.SetActive(false);
        ((RectTransform)root.transform).sizeDelta = new Vector2(1920, 1080);
        RectTransform container = Rect("Container", root.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-300, -225), new Vector2(300, 225));
        RectTransform title = Rect("Name", container, new Vector2(0, 1), Vector2.one, new Vector2(10, -45), new Vector2(-10, -5));
        TMP_Text name = title.gameObject.AddComponent<TextMeshProUGUI>();
        name.fontSize = 24; name.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        RectTransform grid = Rect("ContainerGrid", container, Vector2.zero, Vector2.one, new Vector2(10, 10), new Vector2(-30, -50));
        RectTransform bar = Rect("Scrollbar", container, new Vector2(1, 0), Vector2.one, new Vector2(-25, 10), new Vector2(-10, -50));
        RectTransform split = Rect("SplitDialog", root.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        split.gameObject.SetActive(false);
        InventoryGui gui = root.AddComponent<InventoryGui>();
        gui.m_container = container;
        gui.m_containerName = name;
        gui.m_containerGrid = grid.gameObject.AddComponent<InventoryGrid>();
        gui.m_containerGrid.m_scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        gui.m_splitDialog = split;
        root.SetActive(true);
    }

    /// <summary>Spawns the local player at a position.</summary>
    public static Player SpawnPlayer(Vector3 position, long playerID = 1001)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        Player player = go.AddComponent<Player>();
        player.SetPlayerID(playerID);
        Player.m_localPlayer = player;
        return player;
    }
}
