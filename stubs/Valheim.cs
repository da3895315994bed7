// Stand-in for Valheim's own classes (global namespace), as far as the plug-in calls them and the
// jobs need the game to do its part: network objects and data, the scene and item registers,
// pieces and building, containers and inventories, and the inventory panel. StandIn at the end is
// the stand-in's own: it builds the vanilla prefabs and a world for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Mimics the game's networked world inside one process, for the plug-in's calls. ZNet's Awake
/// creates the ZDOMan and the ZRoutedRpc, and its Update delivers the queued RPCs one frame later.
/// A ZNetView takes a new ZDO on Awake, or the one ZNetScene.CreateObject hands it. A Container
/// writes its inventory into that ZDO on every change while its view is the owner, and reads it
/// back when the ZDO's revision moves. InventoryGui shows a container's grid only while the
/// container's view is owned locally, and closes it on a key or when the player walks away.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => (x, y).GetHashCode();
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private long owner;
    private int prefab;
    private Vector3 position;
    internal bool destroyed;
    public uint DataRevision { get; private set; }

    internal ZDO(ZDOID id, Vector3 position, int prefab) { m_uid = id; this.position = position; this.prefab = prefab; }
    public bool IsValid() => !destroyed;
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();

    /// <summary>
    /// One dictionary holds every type, so setting a long under a key replaces an int stored under
    /// it, and GetInt then gives the default. The game keeps each value type in its own store.
    /// </summary>
    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    private void Put(int hash, object value) { values[hash] = value; DataRevision++; }
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private readonly long sessionID;
    private uint nextId;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { this.sessionID = sessionID; instance = this; }
    public static long GetSessionID() => instance?.sessionID ?? 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, ++nextId), position, prefabHash);
        zdo.SetOwner(sessionID);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.destroyed = true;
        objects.Remove(zdo.m_uid);
    }

    /// <summary>Adds every ZDO of the prefab; returns true once the whole world has been looked through.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // One call adds every match at once, sets index to the object count and returns true. The
        // game's method works through the world over several calls and returns false until it is
        // done.
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(objects.Values.Where(z => z.GetPrefab() == hash));
        index = objects.Count;
        return true;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZNetPeer(long uid) { m_uid = uid; }
}

/// <summary>The network: in one process a client talks to a loopback server with the peer id 1.</summary>
public class ZNet : MonoBehaviour
{
    public const long ServerID = 1;
    public static ZNet instance { get; private set; }
    public bool m_isServer = true;
    private static readonly DateTime epoch = new DateTime(2026, 1, 1);

    private void Awake()
    {
        instance = this;
        new ZDOMan(m_isServer ? ServerID : 2);
        new ZRoutedRpc(m_isServer);
    }

    private void Update() => ZRoutedRpc.instance.Deliver();
    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer ? null : new ZNetPeer(ServerID);
    public DateTime GetTime() => epoch.AddSeconds(Time.time);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }
    private readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();
    private readonly Queue<(long sender, int method, object[] args)> sent = new Queue<(long, int, object[])>();

    public ZRoutedRpc(bool server) { instance = this; }
    public void Register<T, U>(string name, Action<long, T, U> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => functions[name.GetStableHashCode()] = f;
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.ServerID, methodName, parameters);

    // Every peer lives in this process, so a call to any target is handled here on the next frame.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        sent.Enqueue((ZDOMan.GetSessionID(), methodName.GetStableHashCode(), parameters));

    /// <summary>
    /// Each queued call goes to the handler registered under its name, whatever target peer was
    /// given, with the caller's session id as sender. The game routes a call to its target peer
    /// only.
    /// </summary>
    internal void Deliver()
    {
        for (int n = sent.Count; n > 0; n--)
        {
            var (sender, method, args) = sent.Dequeue();
            if (functions.TryGetValue(method, out Delegate f)) f.DynamicInvoke(new object[] { sender }.Concat(args).ToArray());
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_initZDO = null;
    }

    private void OnDestroy() => m_zdo = null;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs.Add(prefab.name.GetStableHashCode(), prefab);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    /// <summary>Spawns the object of a ZDO, as when its zone loads.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), Quaternion.identity); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>Destroys an object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}

public static class ZInput
{
    /// <summary>
    /// Only these two buttons are bound, to fixed keys. Any other name maps to KeyCode.None and
    /// never fires here, while the game reads its configurable bindings.
    /// </summary>
    private static KeyCode Button(string name) => name switch { "Inventory" => KeyCode.Tab, "Use" => KeyCode.E, _ => KeyCode.None };
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Button(name));
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $token by its translation, and an unknown one by [token].</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([\w]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    /// <summary>The messages shown so far, newest last.</summary>
    public readonly List<string> m_shown = new List<string>();
    /// <summary>
    /// ShowMessage below only appends the type and the localized text to m_shown. Amount and icon
    /// are ignored and nothing is drawn, unlike the game's HUD.
    /// </summary>
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        m_shown.Add(type + ": " + Localization.instance.Localize(text));
}

/// <summary>A ward: inside its radius only its creator and permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_enabled;

    private bool HaveLocalAccess()
    {
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        Piece piece = GetComponent<Piece>();
        return piece && piece.GetCreator() == id || m_permitted.Contains(id);
    }

    /// <summary>
    /// flash and wardCheck are ignored here, so a denied check never flashes the ward as it does in
    /// the game.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => a && a.IsEnabled() && Vector3.Distance(a.transform.position, point) < a.m_radius + radius && !a.HaveLocalAccess());
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true, m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    private long m_creator;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);
    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;

    /// <summary>Drops the recoverable costs beside the piece, as dismantling does.</summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (!requirement.m_recover || !requirement.m_resItem) continue;
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            for (int left = requirement.m_amount; left > 0; left -= item.m_shared.m_maxStackSize)
                ItemDrop.DropItem(item, Math.Min(left, item.m_shared.m_maxStackSize), transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Piece.PieceCategory m_selectedCategory;
    public void SetCategory(Piece.PieceCategory category) => m_selectedCategory = category;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Any(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash.Add(item.name.GetStableHashCode(), item);
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;

    /// <summary>Crafts a recipe for the player at a station in range, as the crafting panel does; returns why not, or null.</summary>
    public string Craft(Player player, Recipe recipe)
    {
        if (!m_recipes.Contains(recipe) || !recipe.m_enabled) return "$msg_unknown";
        if (recipe.m_craftingStation && !CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, player.transform.position))
            return "$msg_missingstation";
        if (!player.HaveResources(recipe.m_resources)) return "$msg_missingrequirement";
        if (!player.GetInventory().CanAddItem(recipe.m_item.m_itemData, recipe.m_amount)) return "$inventory_full";
        player.ConsumeResources(recipe.m_resources, 1);
        player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
        return null;
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs,
            Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_variant == other.m_variant &&
            (m_shared.m_maxQuality == 1 || m_quality == other.m_quality);
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Spawns a stack in the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        return drop;
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>
    /// topFirst is ignored: the search always runs row by row from the top. In the game, false
    /// searches from the bottom.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Adds to free room in stacks of the same item first, then into the first empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i != item && i.IsSameType(item) && i.m_worldLevel == item.m_worldLevel))
        {
            int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) { Changed(); return true; }
        }
        Vector2i slot = FindEmptySlot(true);
        if (slot.x >= 0) Put(item, slot);
        Changed();
        return slot.x >= 0;
    }

    /// <summary>Adds at a position: onto a stack of the same item with room, or into that slot.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (!at.IsSameType(item) || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
            at.m_stack += item.m_stack;
        }
        else Put(item, pos);
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
        return AddItem(item) ? item : null;
    }

    internal void Put(ItemDrop.ItemData item, Vector2i pos)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) break;
        }
        Changed();
    }

    /// <summary>Moves a stack here from another inventory, as much of it as fits; the rest stays where it was.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
        else if (item.m_stack > 0) fromInventory.Changed();
    }

    /// <summary>Moves an amount of a stack to a slot here, through AddItem at that position; onto a stack of the same item, what fits.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == item) return true;
        if (at != null && at.IsSameType(item)) amount = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
        if (amount <= 0) return false;
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        if (amount == item.m_stack) fromInventory.m_inventory.Remove(item);
        if (!AddItem(moved, new Vector2i(x, y)))
        {
            if (amount == item.m_stack) fromInventory.m_inventory.Add(item);
            return false;
        }
        if (amount < item.m_stack) item.m_stack -= amount;
        fromInventory.Changed();
        return true;
    }

    private void Changed(bool updateWeight = true, bool save = true) => m_onChanged?.Invoke();
}

public class Humanoid : MonoBehaviour
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    private long m_playerID;
    private GameObject m_placementGhost, m_hovering;
    private Piece m_hoveringPiece;
    private PieceTable m_buildPieces;

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID) => m_playerID = playerID;
    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildPieces() => m_buildPieces;

    /// <summary>Equips a tool; one with build pieces puts the player in place mode.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_buildPieces = item?.m_shared.m_buildPieces;
        if (!m_buildPieces) SetupPlacementGhost(null, default);
    }

    public Piece GetHoveringPiece() => m_hoveringPiece;
    public GameObject GetHoverObject() => m_hovering;

    /// <summary>Stand-in for the crosshair's raycast: the object the player looks at.</summary>
    public void SetHover(GameObject target)
    {
        m_hovering = target;
        m_hoveringPiece = target ? target.GetComponentInParent<Piece>() : null;
    }

    /// <summary>Shows the ghost of a piece at a position, as the game does while placing; null removes it.</summary>
    public void SetupPlacementGhost(Piece piece, Vector3 position)
    {
        if (m_placementGhost) DestroyImmediate(m_placementGhost);
        m_placementGhost = null;
        if (!piece) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece.gameObject, position, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.gameObject.name;
        // As in the game, the ghost's behaviours other than its Piece are switched off once awake.
        foreach (MonoBehaviour behaviour in m_placementGhost.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(behaviour is Piece)) behaviour.enabled = false;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        return mode == RequirementMode.IsKnown || HaveResources(piece.m_resources);
    }

    public bool HaveResources(Piece.Requirement[] resources) =>
        resources.All(r => !r.m_resItem || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(1));

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel));
    }

    /// <summary>Places the piece where its ghost stands, if the player can build it there.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (!m_placementGhost) return false;
        Vector3 at = m_placementGhost.transform.position;
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        if (!PrivateArea.CheckAccess(at)) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        GameObject placed = Instantiate(piece.gameObject, at, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(m_playerID);
        ConsumeResources(piece.m_resources, 0);
        return true;
    }

    /// <summary>Dismantles the hovered piece: its recoverable costs drop and its ZDO is destroyed.</summary>
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (!piece || !piece.m_canBeRemoved || !PrivateArea.CheckAccess(piece.transform.position)) return false;
        Container box = piece.GetComponent<Container>();
        if (box && box.GetInventory() != null && box.GetInventory().NrOfItems() > 0) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return false; }
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
        SetHover(null);
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool playerMessage = true)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    private static readonly int ItemsKey = "items".GetStableHashCode();
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public GameObject m_open, m_closed;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse, m_loading;
    private uint m_lastRevision = uint.MaxValue;

    private sealed class Stack
    {
        public string Prefab { get; set; }
        public int Count { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Quality { get; set; }
        public int Variant { get; set; }
        public int WorldLevel { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || !m_piece || m_piece.GetCreator() == playerID;

    private void OnContainerChanged()
    {
        if (!m_loading && IsOwner()) Save();
    }

    /// <summary>
    /// Items are stored as a JSON list of Stack records keyed by prefab name, not in the game's
    /// binary package format. Only Load below reads this string.
    /// </summary>
    private void Save()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ItemsKey, JsonSerializer.Serialize(m_inventory.GetAllItems().Select(i => new Stack
        {
            Prefab = i.m_dropPrefab ? i.m_dropPrefab.name : "", Count = i.m_stack, X = i.m_gridPos.x, Y = i.m_gridPos.y,
            Quality = i.m_quality, Variant = i.m_variant, WorldLevel = i.m_worldLevel, Data = i.m_customData
        }).ToList()));
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the items from the ZDO when it changed since the last load or save.</summary>
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString(ItemsKey, "");
        if (data.Length == 0 || !ObjectDB.instance) return false;
        m_loading = true;
        m_inventory.GetAllItems().Clear();
        foreach (Stack stack in JsonSerializer.Deserialize<List<Stack>>(data))
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(stack.Prefab);
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack.Count; item.m_quality = stack.Quality;
            item.m_variant = stack.Variant; item.m_worldLevel = stack.WorldLevel; item.m_customData = stack.Data ?? new Dictionary<string, string>();
            m_inventory.Put(item, new Vector2i(stack.X, stack.Y));
        }
        UpdateRows();
        m_loading = false;
        m_inventory.m_onChanged?.Invoke();
        return true;
    }

    private void UpdateRows() => m_inventory.SetHeight(m_height);

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, false)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string text = m_inventory != null && m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    /// <summary>Opens the inventory panel on this container for a player with access, taking ownership.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inventory == null || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID()) || !PrivateArea.CheckAccess(transform.position))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return false;
        }
        // Ownership is taken at once here. The game asks the current owner by RPC and opens only
        // on its reply.
        m_nview.ClaimOwnership();
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Scrollbar m_scrollbar;
    private Inventory m_inventory;
    private readonly List<TMP_Text> m_elements = new List<TMP_Text>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Draws one element a slot, each showing its stack's name and amount.</summary>
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), slots = width * m_inventory.GetHeight();
        while (m_elements.Count > slots) { DestroyImmediate(m_elements[m_elements.Count - 1].gameObject); m_elements.RemoveAt(m_elements.Count - 1); }
        while (m_elements.Count < slots)
        {
            var element = new GameObject("Element " + m_elements.Count, typeof(RectTransform));
            element.transform.SetParent(transform, false);
            m_elements.Add(element.AddComponent<TextMeshProUGUI>());
        }
        for (int i = 0; i < slots; i++)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(i % width, i / width);
            m_elements[i].text = item == null ? "" : Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack;
        }
    }

    /// <summary>Drops a dragged stack on a slot: a whole stack on a different item swaps the two.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && item.m_stack == amount && !(at.IsSameType(item) && at.m_shared.m_maxStackSize > 1))
        {
            Vector2i from = item.m_gridPos;
            fromInventory.GetAllItems().Remove(item);
            m_inventory.GetAllItems().Remove(at);
            fromInventory.Put(at, from);
            m_inventory.Put(item, pos);
            fromInventory.m_onChanged?.Invoke();
            m_inventory.m_onChanged?.Invoke();
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public InventoryGrid m_containerGrid;
    public Transform m_splitDialog;
    public float m_autoCloseDistance = 4f;
    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private bool m_visible;

    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_container.gameObject.SetActive(false);
    }


    public bool IsContainerOpen() => m_currentContainer;

    /// <summary>
    /// Only records the container; the panel appears on the next Update, through UpdateContainer.
    /// activeGroup is ignored.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 0);
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (m_visible && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use")))
        {
            Hide();
            return;
        }
        UpdateContainer(Player.m_localPlayer);
    }

    private void UpdateContainer(Player player)
    {
        if (!m_visible || !m_currentContainer || !m_currentContainer.IsOwner())
        {
            m_container.gameObject.SetActive(false);
            return;
        }
        m_currentContainer.SetInUse(true);
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
        if (player && Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance) Hide();
    }

    /// <summary>Starts dragging a stack, or an amount of it; null ends the drag.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) DestroyImmediate(m_dragGo);
        m_dragGo = item == null ? null : new GameObject("Drag item", typeof(RectTransform));
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
    }

    // A slot chosen while dragging receives the dragged stack; otherwise Move takes the stack into
    // the player's inventory, Split takes half of it, and Select starts dragging it.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null)
        {
            grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            SetupDragItem(null, null, 0);
            return;
        }
        if (item == null || !player) return;
        if (mod == InventoryGrid.Modifier.Move) player.GetInventory().MoveItemToThis(grid.GetInventory(), item);
        else if (mod == InventoryGrid.Modifier.Select) SetupDragItem(item, grid.GetInventory(), item.m_stack);
        else if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1)
        {
            // Half is moved straight into the player's inventory; the game opens a split dialog to
            // choose the amount. For a stack of 7, 3 is offered. If only 1 fits, AddItem leaves 2
            // on the clone, so 1 is taken from the source.
            ItemDrop.ItemData half = item.Clone();
            int taken = half.m_stack = item.m_stack / 2;
            int moved = player.GetInventory().AddItem(half) ? taken : taken - half.m_stack;
            item.m_stack -= moved;
            grid.GetInventory().m_onChanged?.Invoke();
        }
    }
}
