// Small working replacements of the two companion plug-ins that Runevault binds when they are
// loaded: Path of Valheiman (namespace PassiveTree) and EpicLoot. Each has the members that the
// plug-in binds, with their signatures, and the companion's own use of them.
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.4.0")]
    public sealed class PathOfValheiman : BaseUnityPlugin
    {
        // While the local player builds, the chests within hand reach lend their materials; they
        // are listed again each frame.
        private void Update()
        {
            Player player = Player.m_localPlayer;
            Conveniences.chests.Clear();
            if (player && ChestRadius.Building(player))
                Conveniences.Around(player.transform.position, ChestRadius.HandReach(true), Conveniences.chests);
        }
    }

    public static class ChestRadius
    {
        public static bool Building(Player player) => player && player.InPlaceMode();
        public static float HandReach(bool building) => building ? 8f : 4f;
    }

    public static class Conveniences
    {
        private static readonly HashSet<string> vanillaChests = new HashSet<string> { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal" };
        public static List<Container> chests = new List<Container>();

        /// <summary>Adds the vanilla chests within the radius that are not refused, and returns the list.</summary>
        public static List<Container> Around(Vector3 point, float radius, List<Container> into)
        {
            long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
            foreach (Container chest in Object.FindObjectsOfType<Container>())
                if (vanillaChests.Contains(Utils.GetPrefabName(chest.gameObject)) && chest.GetInventory() != null && Vector3.Distance(chest.transform.position, point) <= radius &&
                    !into.Contains(chest) && Refused(chest, id) == null)
                    into.Add(chest);
            return into;
        }

        /// <summary>Why a chest may not lend its items to the player, or null.</summary>
        public static string Refused(Container chest, long playerID) =>
            chest.IsInUse() ? "in use" : !chest.CheckAccess(playerID) ? "private" : null;
    }
}

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
    public sealed class EpicLootPlugin : BaseUnityPlugin { }

    /// <summary>The magic properties that EpicLoot keeps in an item's custom data.</summary>
    public sealed class MagicItem
    {
        public string DisplayName { get; set; } = "";
        public bool IsUnidentified { get; set; }
    }

    public static class ItemDataExtensions
    {
        public const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(MagicKey, out string data) ? JsonSerializer.Deserialize<MagicItem>(data) : null;

        /// <summary>Makes an item magic, as a loot roll does.</summary>
        public static void SaveMagicItem(this ItemDrop.ItemData item, MagicItem magic) =>
            item.m_customData[MagicKey] = JsonSerializer.Serialize(magic);

        public static bool IsUnidentified(this ItemDrop.ItemData item) => item.GetMagicItem()?.IsUnidentified ?? false;

        public static string GetDisplayName(this ItemDrop.ItemData item)
        {
            MagicItem magic = item.GetMagicItem();
            if (magic == null) return item.m_shared.m_name;
            return magic.IsUnidentified ? "Unidentified " + Localization.instance.Localize(item.m_shared.m_name) : magic.DisplayName;
        }
    }
}
