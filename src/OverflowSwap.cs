using HarmonyLib;
using UnityEngine;

namespace Runevault;

// A whole heart stack sitting beyond the grid's height, dropped onto a slot the grid won't
// combine into (a different item), reads as a shuffle-swap and fetches the occupant back.
// Cancel mid-drag instead: the stack stays put, nothing changes hands. Drag splits still
// work (different amount than the whole stack).
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
internal static class OverflowSwap {
  private static bool Prefix(InventoryGrid __instance,
      Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos,
      ref bool __result) {
    // Partial drags, rows inside the grid's height and other inventories run the normal drop.
    if (item == null || amount != item.m_stack
        || item.m_gridPos.y < fromInventory.GetHeight()
        || !VaultCapacity.IsHeart(fromInventory)) return true;

    ItemDrop.ItemData occupant =
        __instance.GetInventory()?.GetItemAt(pos.x, pos.y);
    // An empty slot, the item itself, or a stackable same-type merge still drops normally.
    if (occupant == null || occupant == item
        || (item.IsSameType(occupant) && item.m_shared.m_maxStackSize > 1)) return true;

    // Skip DropItem and report the drop as not done.
    __result = false;
    return false;
  }
}
